namespace WindowPin.Models;

// SettingsForm indexes its hotkey labels by (int)kind, so the order is fixed.
public enum HotkeyKind { NewNote, Label, Find }

// The side of the target window a note sits on; Inside lies over the window.
public enum AnchorSide { Top, Right, Left, Bottom, Inside }

public enum Align { Start, End }
