namespace HighSeatPlus.Meshes;

/// <summary>
/// What an inspection decides for a piece: join a group now, try again later, or never.
/// </summary>
internal enum Verdict
{
    Combine,
    Later,
    Never
}
