/// <summary>
/// Three map avatar size choices; Standard is the default value 0.
/// </summary>
internal enum MapAvatarScale
{
    Standard,
    Large,
    ExtraLarge
}
