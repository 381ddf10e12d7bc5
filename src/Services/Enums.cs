namespace WindowPin.Services;

public enum InstallKind { Portable, WinGet, Scoop, Protected }

public enum UpdateStage { Downloading, Verifying, Replacing, Done, Failed }

public enum LinkKind { None, Web, Mail, Path }
