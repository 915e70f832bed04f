/// <summary>
/// Keys for each piece of launcher copy: window labels and buttons, update progress states, and the
/// reasons a failed update, start or save can show.
/// </summary>
internal enum LauncherText {
    Title = 0,
    Language = 1,
    Play = 2,
    Check = 3,
    Installed = 4,
    NotInstalled = 5,
    Checking = 6,
    Downloading = 7,
    Installing = 8,
    Current = 9,
    UpdateUnavailable = 10,
    InstallFailed = 11,
    AlreadyRunning = 12,
    StartFailed = 13,
    SaveLanguageFailed = 14,
    NetworkProblem = 15,
    InvalidDownload = 16,
    StorageProblem = 17,
    FileProblem = 18
}
