namespace Fendania.Core.Uploads;

/// <summary>The folder a file is sorted into; the order is the order of the Type sort.</summary>
public enum UploadFolder
{
    Image,
    Video,
    Audio,
    Archive,
    Document,
    Other
}

/// <summary>
/// Time sorts newest first; Size sorts largest first, then newest.
/// </summary>
public enum UploadSortMode
{
    Time,
    Size,
    Type
}
