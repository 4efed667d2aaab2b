namespace Horizon.Recording.WebAPI.Localize
{
    /// <summary>
    /// Anchor of the localized strings in Resource.resx (English, the default culture), read
    /// through IStringLocalizer&lt;Resource&gt;.
    /// </summary>
    public class Resource
    {
    }
}
