/*
 * Holds one extraction progress report: amounts done versus expected, speed and ETA.
 */
namespace GALRALIX.Core;

/// <summary>
/// Eta stays zero until the speed exceeds one byte per second.
/// </summary>
public sealed record ExtractProgress(
    long BytesDone, long BytesTotal,
    int FilesDone, int FilesTotal,
    double BytesPerSecond, TimeSpan Eta,
    string CurrentFile);
