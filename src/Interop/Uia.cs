using System.Runtime.InteropServices;

namespace WindowPin.Interop;

/// <summary>The part of UI Automation that BrowserTab reads a browser's address bar with.</summary>
public static class Uia
{
    static readonly Guid CLSID_CUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");

    /// <summary>The automation object, or null where COM cannot create it (Mono, missing UIA).</summary>
    public static IUIAutomation? TryCreate() => Native.CreateCom<IUIAutomation>(CLSID_CUIAutomation);

    // Slots the code does not call are kept as placeholders so the vtable order stays right.
    [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomation
    {
        void _CompareElements(); void _CompareRuntimeIds(); void _GetRootElement();
        [PreserveSig] int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
        void _ElementFromPoint(); void _GetFocusedElement(); void _GetRootElementBuildCache();
        void _ElementFromHandleBuildCache(); void _ElementFromPointBuildCache(); void _GetFocusedElementBuildCache();
        void _CreateTreeWalker(); void _get_ControlViewWalker(); void _get_ContentViewWalker(); void _get_RawViewWalker();
        void _get_RawViewCondition(); void _get_ControlViewCondition(); void _get_ContentViewCondition();
        void _CreateCacheRequest(); void _CreateTrueCondition(); void _CreateFalseCondition();
        [PreserveSig] int CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value, out IUIAutomationCondition condition);
        void _CreatePropertyConditionEx();
        [PreserveSig] int CreateAndCondition(IUIAutomationCondition c1, IUIAutomationCondition c2, out IUIAutomationCondition condition);
    }

    [ComImport, Guid("352ffba8-0973-437c-a61f-f64cafd81df9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomationCondition { }

    [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomationElement
    {
        void _SetFocus(); void _GetRuntimeId(); void _FindFirst();
        [PreserveSig] int FindAll(int scope, IUIAutomationCondition condition, out IUIAutomationElementArray found);
        void _FindFirstBuildCache(); void _FindAllBuildCache(); void _BuildUpdatedCache();
        [PreserveSig] int GetCurrentPropertyValue(int propertyId, [MarshalAs(UnmanagedType.Struct)] out object value);
    }

    [ComImport, Guid("14314595-b4bc-4055-95f2-58f2e42c9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomationElementArray
    {
        [PreserveSig] int get_Length(out int length);
        [PreserveSig] int GetElement(int index, out IUIAutomationElement element);
    }
}
