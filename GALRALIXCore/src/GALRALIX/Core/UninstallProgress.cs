namespace GALRALIX.Core;

/// <summary>One uninstall progress snapshot; Current is the file name last handled.</summary>
public sealed record UninstallProgress(int FilesDone, int FilesTotal, double Percent, string Current);
