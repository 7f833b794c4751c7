// Stand-in for the reader of the live scene, which the real panel takes from the running game's
// memory on the user's machine. Here the scene is read from scene.json in the lab folder.
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static partial class HeroPosition
{
    internal sealed class Scene
    {
        public List<SceneHero> Heroes = new List<SceneHero>();
        public List<SceneWard> Wards = new List<SceneWard>();
        public int LocalOwner;
    }

    /// <summary>
    /// A missing or unreadable scene.json gives an empty scene.
    /// </summary>
    internal static Scene Read(string root)
    {
        try { return new JavaScriptSerializer().Deserialize<Scene>(File.ReadAllText(Path.Combine(root, "scene.json"))) ?? new Scene(); }
        catch { return new Scene(); }
    }
}
