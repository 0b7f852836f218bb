/*
 * Drives the asset and material tools end to end through TestHost's Ok, Fail and Call helpers,
 * then tests the static rule classes those tools rest on: import kinds, names, source paths and
 * limits, header readers, free-name choice and rollback, removal checks and material plans. Each
 * job test starts a host, opens a named test mod, writes source files under the host's data
 * folder, and checks both the replies and the files that appear under the mod's Assets folder. The
 * rule tests need no host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 8: assets and materials, through the plug-in's RPC server, and the file and material rules they rest on.</summary>
public sealed class AssetTests
{
    // ---------- test files ----------

    internal static string Png(string dir, string name, int width = 4, int height = 2)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(dir);
        // Encoding a blank texture gives a valid PNG whose header reports the requested size, so
        // Rock.png at 8 by 4 comes back from get_asset with width 8.
        File.WriteAllBytes(path, new UnityEngine.Texture2D(width, height).EncodeToPNG());
        return path;
    }

    /// <summary>
    /// Writes a quad: four vertices, one normal and one face, so a prop imported from it reports 4
    /// vertices. Unlike Png it does not create the folder, so each test calls it only after Png has
    /// made the same src folder.
    /// </summary>
    private static string Obj(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, "# a quad\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvn 0 0 1\nf 1 2 3 4\n");
        return path;
    }

    private static byte[] WavBytes(double seconds, int rate = 8000)
    {
        // Builds a mono 8-bit PCM WAV with one byte per sample, so the data chunk is exactly
        // samples bytes: 0.5 s at 8000 Hz gives 4000 bytes.
        int samples = (int)(seconds * rate);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate equals sample rate because each sample is one byte, which is how 1.5 s
        // round-trips through AudioSeconds; the data is silence.
        w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples); w.Write(new byte[samples]);
        return ms.ToArray();
    }

    private static string Wav(string dir, string name, double seconds)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, WavBytes(seconds));
        return path;
    }

    /// <summary>
    /// Returns the new asset's guid. The cast to object lets the conditional choose between two
    /// different anonymous types, and a null name is left out rather than sent.
    /// </summary>
    private static string Import(TestHost h, string path, string name = null)
    {
        return (string)h.Ok("import_asset", name == null ? (object)new { path } : new { path, name })["asset"]["guid"];
    }

    private static string ModDir(TestHost h, string mod)
    {
        return Path.Combine(h.DataDir, "persistent", "WorkshopMods", mod);
    }

    // ---------- jobs ----------

    [Fact]
    public void RulesListAndOneAsset()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_AssetList");
        // list_asset_rules exposes the accepted import extensions and the built-in shaders a
        // material may use.
        JToken rules = h.Ok("list_asset_rules");
        Assert.Contains(".png", rules["import"]["extensions"].Values<string>());
        Assert.Contains("Standard", rules["materials"]["builtInShaderAssets"].Select(s => (string)s["name"]));

        string src = Path.Combine(h.DataDir, "src");
        string rock = Import(h, Png(src, "Rock.png", 8, 4));
        Import(h, Png(src, "Sky.png"));
        // The search "rock" finds Rock but not Sky, so total is 1; limit = 1 caps returned at 1
        // although two textures exist.
        JToken list = h.Ok("list_assets", new { type = "Texture", search = "rock" });
        Assert.Equal(1, (int)list["total"]);
        Assert.Equal("Rock", (string)list["assets"][0]["name"]);
        Assert.Equal(1, (int)h.Ok("list_assets", new { type = "Texture", limit = 1 })["returned"]);
        Assert.Equal("INVALID_PARAMS", h.Fail("list_assets", new { location = "elsewhere" }));

        JToken asset = h.Ok("get_asset", new { guid = rock });
        Assert.Equal(8, (int)asset["width"]);
        Assert.Equal("Bilinear", (string)asset["importSettings"]["filterMode"]);
        // A freshly imported texture starts with Bilinear filtering and can be removed.
        Assert.True((bool)asset["removable"]);
        Assert.Equal("NOT_FOUND", h.Fail("get_asset", new { guid = Guid.NewGuid().ToString() }));
    }

    [Fact]
    public void ImportCopiesFilesAndRefusesBadSources()
    {
        // MaxAudioSeconds is lowered to 1, so the 2-second Long.wav below is refused while the
        // 0.5-second Beep.wav is accepted.
        using var h = TestHost.Start(cfg: "[Assets]\nMaxAudioSeconds = 1\n");
        h.OpenTestMod("MCP_Import");
        string src = Path.Combine(h.DataDir, "src");
        string assets = Path.Combine(ModDir(h, "MCP_Import"), "Assets");

        JToken png = h.Ok("import_asset", new { path = Png(src, "Crate.png") });
        Assert.Equal("Assets/Textures/Crate.png", (string)png["copy"]["relativePath"]);
        Assert.False((bool)png["renamedBecauseExists"]);
        // Importing the same source again does not overwrite; the stem takes the first free
        // suffix, Crate (1).
        JToken again = h.Ok("import_asset", new { path = Path.Combine(src, "Crate.png") });
        Assert.Equal("Crate (1)", (string)again["asset"]["name"]);
        JToken obj = h.Ok("import_asset", new { path = Obj(src, "Quad.obj"), type = "prop" });
        Assert.Equal(4, (int)h.Ok("get_asset", new { guid = (string)obj["asset"]["guid"] })["vertices"]);
        // An explicit name replaces the file's stem, so the copy is Audio/Beep Sound.wav.
        JToken wav = h.Ok("import_asset", new { path = Wav(src, "Beep.wav", 0.5), name = "Beep Sound" });
        Assert.Equal("Prop", (string)obj["asset"]["type"]);
        Assert.Equal("AudioClip", (string)wav["asset"]["type"]);
        // Each import leaves the copy and a .pmeta sidecar beside it, in the folder for its kind.
        foreach (string f in new[] { "Textures/Crate.png", "Textures/Crate (1).png", "Props/Quad.obj", "Audio/Beep Sound.wav" })
        {
            Assert.True(File.Exists(Path.Combine(assets, f)), f);
            Assert.True(File.Exists(Path.Combine(assets, f + ".pmeta")), f + ".pmeta");
        }

        // Refused: an extension with no import kind, a relative path, audio over MaxAudioSeconds,
        // and a type that contradicts the file's kind. The refused clip leaves no copy.
        File.WriteAllText(Path.Combine(src, "notes.txt"), "text");
        Assert.Equal("INVALID_PARAMS", h.Fail("import_asset", new { path = Path.Combine(src, "notes.txt") }));
        Assert.Equal("INVALID_PARAMS", h.Fail("import_asset", new { path = "relative/Crate.png" }));
        Assert.Equal("INVALID_PARAMS", h.Fail("import_asset", new { path = Wav(src, "Long.wav", 2) }));
        Assert.Equal("INVALID_PARAMS", h.Fail("import_asset", new { path = Path.Combine(src, "Crate.png"), type = "audio" }));
        Assert.False(File.Exists(Path.Combine(assets, "Audio", "Long.wav")));
    }

    [Fact]
    public void ImportSettingsChangeTheTexture()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Settings");
        string guid = Import(h, Png(Path.Combine(h.DataDir, "src"), "Tile.png"));

        // Filter and wrap changes apply without a reimport; lower-case "point" is accepted and
        // reported as Point.
        JToken inPlace = h.Ok("set_import_settings", new { guid, values = new { filterMode = "point", wrapMode = "Clamp" } });
        Assert.False((bool)inPlace["reimported"]);
        Assert.Equal("Point", (string)inPlace["applied"]["filterMode"]);
        // Changing compression forces a reimport; filterMode is already Point, so it is listed as
        // unchanged.
        JToken reimport = h.Ok("set_import_settings", new { guid, values = new { compression = "None", filterMode = "Point" } });
        Assert.True((bool)reimport["reimported"]);
        Assert.Contains("filterMode", reimport["unchanged"].Values<string>());

        JToken asset = h.Ok("get_asset", new { guid });
        Assert.Equal("None", (string)asset["importSettings"]["compression"]);
        // wrapMode from the first call survives the reimport and is written to the sidecar.
        Assert.Equal("Clamp", (string)asset["importSettings"]["wrapMode"]);
        string meta = File.ReadAllText(Path.Combine(ModDir(h, "MCP_Settings"), "Assets", "Textures", "Tile.png.pmeta"));
        Assert.Contains("\"Clamp\"", meta);
        Assert.Equal("INVALID_PARAMS", h.Fail("set_import_settings", new { guid, values = new { filterMode = "Blurry" } }));

        // A prop whose mesh asset is missing (get_asset reads it so) is refused, not a crash.
        string prop = (string)h.Ok("import_asset", new { path = Obj(Path.Combine(h.DataDir, "src"), "Quad.obj"), type = "prop" })["asset"]["guid"];
        // Clears the prop's mesh directly on the open mod; Single also asserts the quad is the
        // only prop.
        EditorSystem.Instance.CurrentMod.Assets.assets.OfType<PummelProp>().Single().MeshAsset = null;
        Assert.Equal("INVALID_STATE", h.Fail("set_import_settings", new { guid = prop, values = new { recalculateNormals = true } }));
    }

    [Fact]
    public void MaterialsAreCreatedAndSet()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Material");
        string tex = Import(h, Png(Path.Combine(h.DataDir, "src"), "Albedo.png"));

        // With no shader given the material uses Standard and is saved as Materials/RedMetal.pmat.
        JToken created = h.Ok("create_material", new { name = "RedMetal", properties = new { _Color = new[] { 1, 0, 0 }, _Metallic = 0.8 } });
        string guid = (string)created["asset"]["guid"];
        Assert.Equal("RedMetal", (string)created["asset"]["name"]);
        Assert.Equal("Standard", (string)created["shader"]);
        Assert.Equal(0.8, (double)created["properties"]["_Metallic"], 3);
        Assert.True(File.Exists(Path.Combine(ModDir(h, "MCP_Material"), "Assets", "Materials", "RedMetal.pmat")));

        // A texture property takes a texture asset guid; _Glossiness 3 is clamped to 1 and
        // reported under clamped, and previous keeps the red set at creation.
        JToken set = h.Ok("set_material", new { guid, properties = new { _MainTex = tex, _Glossiness = 3, _Color = new[] { 0, 0, 1 } } });
        Assert.Equal(tex, (string)set["properties"]["_MainTex"]);
        Assert.Equal(1.0, (double)set["properties"]["_Glossiness"], 3);
        Assert.Equal("_Glossiness", (string)set["clamped"][0]["property"]);
        Assert.Equal(1.0, (double)set["previous"]["_Color"]["r"], 3);
        // _Cutoff is refused while the material's mode is not Cutout; names clash without case, so
        // redmetal collides with RedMetal.
        Assert.Equal("INVALID_PARAMS", h.Fail("set_material", new { guid, properties = new { _Cutoff = 0.5 } }));
        Assert.Equal("ALREADY_EXISTS", h.Fail("create_material", new { name = "redmetal" }));
    }

    [Fact]
    public void RemoveIsRefusedWhileReferenced()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Remove");
        h.Ok("create_object", new { kind = "cube" });
        string tex = Import(h, Png(Path.Combine(h.DataDir, "src"), "Used.png"));
        // The material references the texture, which is what blocks the texture's removal until
        // the material is gone.
        string mat = (string)h.Ok("create_material", new { properties = new { _MainTex = tex } })["asset"]["guid"];

        JObject refused = h.Call("remove_asset", new { guid = tex });
        Assert.Equal("ASSET_IN_USE", (string)refused["error"]["code"]);
        h.Ok("remove_asset", new { guid = mat });
        JToken removed = h.Ok("remove_asset", new { guid = tex });
        // Removal deletes the file and its sidecar; a second removal finds nothing, and built-in
        // shaders cannot be removed.
        Assert.Contains("Used.png.pmeta", removed["deletedFiles"].Values<string>());
        Assert.False(File.Exists(Path.Combine(ModDir(h, "MCP_Remove"), "Assets", "Textures", "Used.png")));
        Assert.Equal("NOT_FOUND", h.Fail("remove_asset", new { guid = tex }));
        string shader = (string)h.Ok("list_asset_rules")["materials"]["builtInShaderAssets"][0]["guid"];
        Assert.Equal("INVALID_PARAMS", h.Fail("remove_asset", new { guid = shader }));
    }

    // ---------- rules ----------

    [Fact]
    public void KindsNamesAndPaths()
    {
        // .jpeg counts as a texture, .obj as a mesh, .ogg as audio; .fbx has no import kind.
        Assert.True(AssetImportRules.TryKind(".jpeg", out AssetImportKind k) && k == AssetImportKind.Texture);
        Assert.True(AssetImportRules.TryKind(".obj", out k) && k == AssetImportKind.Mesh);
        Assert.True(AssetImportRules.TryKind(".ogg", out k) && k == AssetImportKind.Audio);
        Assert.False(AssetImportRules.TryKind(".fbx", out k));

        // ValidateName returns null when a name is acceptable and a message otherwise.
        Assert.Null(AssetImportRules.ValidateName("Crate (2)_a.b-c"));
        Assert.Equal("is longer than 64 characters", AssetImportRules.ValidateName(new string('a', 65)));
        Assert.NotNull(AssetImportRules.ValidateName("bad/name"));
        Assert.NotNull(AssetImportRules.ValidateName("  "));
        // Each disallowed character becomes an underscore, and "..." yields the fallback stem
        // Asset.
        Assert.Equal("My Rock__", AssetImportRules.DeriveStem("My Rock!?"));
        Assert.Equal("Asset", AssetImportRules.DeriveStem("..."));

        // A UNC share and a relative path are refused; a drive-rooted path passes.
        Assert.NotNull(AssetImportRules.CheckSourcePathText(@"\\server\share\a.png"));
        Assert.NotNull(AssetImportRules.CheckSourcePathText("a.png"));
        Assert.Null(AssetImportRules.CheckSourcePathText(@"C:\art\a.png"));
        // The comparison ignores case, excludes the folder itself and a sibling that only shares
        // its prefix, and is false for a null folder.
        Assert.True(AssetImportRules.IsStrictlyUnder("/m/Assets", "/m/assets/Textures/a.png"));
        Assert.False(AssetImportRules.IsStrictlyUnder("/m/Assets", "/m/Assets"));
        Assert.False(AssetImportRules.IsStrictlyUnder("/m/Assets", "/m/Assets2/a.png"));
        Assert.False(AssetImportRules.IsStrictlyUnder(null, "/m/Assets/a.png"));
    }

    [Fact]
    public void HeaderReaders()
    {
        // ImageSize reads the size from header bytes alone.
        Assert.True(AssetImportRules.ImageSize(new UnityEngine.Texture2D(5, 3).EncodeToPNG(), out int w, out int hgt));
        Assert.Equal((5, 3), (w, hgt));
        // A minimal hand-built JPEG header that must read as 64 wide by 32 high.
        byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0, 0, 0xFF, 0xC0, 0x00, 0x0B, 8, 0x00, 0x20, 0x00, 0x40, 1, 1, 0x11, 0 };
        Assert.True(AssetImportRules.ImageSize(jpeg, out w, out hgt));
        Assert.Equal((64, 32), (w, hgt));
        Assert.False(AssetImportRules.ImageSize(new byte[] { 1, 2, 3 }, out w, out hgt));

        // From this mix of record types, leading spaces and a comment, the expected counts are 3
        // and 2.
        AssetImportRules.CountObjLines(Encoding.ASCII.GetBytes("v 0 0 0\nvt 0 0\n  vn 0 1 0\nvp 1\nf 1 2 3\nl 1 2\n# f\n"), out int v, out int f);
        Assert.Equal((3, 2), (v, f));

        Assert.Equal(1.5, AssetImportRules.AudioSeconds(WavBytes(1.5), ".wav").Value, 3);
        // A two-page Ogg Vorbis stub: the first page declares 44100 Hz, and the last page's
        // granule position, 88200, gives 88200 / 44100 = 2.0 seconds.
        var ogg = new byte[100];
        Encoding.ASCII.GetBytes("OggS").CopyTo(ogg, 0);
        ogg[26] = 1;
        ogg[27] = 30;
        ogg[28] = 1;
        Encoding.ASCII.GetBytes("vorbis").CopyTo(ogg, 29);
        BitConverter.GetBytes(44100).CopyTo(ogg, 40);
        Encoding.ASCII.GetBytes("OggS").CopyTo(ogg, 70);
        BitConverter.GetBytes(88200L).CopyTo(ogg, 76);
        Assert.Equal(2.0, AssetImportRules.AudioSeconds(ogg, ".ogg").Value, 3);
        // Ten MP3 frame headers 417 bytes apart, each counted as 1152 samples at 44100 Hz: 11520 /
        // 44100, about 0.2612 seconds.
        var mp3 = new byte[10 * 417];
        for (int i = 0; i < 10; i++)
        {
            mp3[i * 417] = 0xFF; mp3[i * 417 + 1] = 0xFB; mp3[i * 417 + 2] = 0x90;
        }
        Assert.Equal(10 * 1152 / 44100.0, AssetImportRules.AudioSeconds(mp3, ".mp3").Value, 4);
        Assert.Null(AssetImportRules.AudioSeconds(new byte[64], ".mp3"));
    }

    [Fact]
    public void SourceLimitsAndFreeNames()
    {
        // A fresh temp folder per run, removed in finally even when an assert fails.
        string dir = Path.Combine(Path.GetTempPath(), "ppmcp-rules-" + Guid.NewGuid().ToString("N"));
        string assets = Path.Combine(dir, "mod", "Assets");
        Directory.CreateDirectory(assets);
        try
        {
            var limits = new AssetLimits(2, 1, 1, 1);
            string big = Path.Combine(dir, "big.png");
            File.WriteAllBytes(big, new byte[3 * 1024 * 1024]);
            // A 3 MiB file exceeds the import size limit named MaxImportFileMB.
            Assert.Contains("MaxImportFileMB", Assert.Throws<RpcException>(() => AssetImportRules.CheckSource(big, assets, limits)).Message);
            byte[] huge = new UnityEngine.Texture2D(1, 1).EncodeToPNG();
            huge[16] = 0; huge[17] = 0; huge[18] = 0x23; huge[19] = 0x28; // 9000 pixels wide
            File.WriteAllBytes(big, huge);
            // Only the header width is changed, so the refusal is on dimensions, not size.
            Assert.Contains("at most 8192", Assert.Throws<RpcException>(() => AssetImportRules.CheckSource(big, assets, limits)).Message);
            string mp3 = Path.Combine(dir, "noise.mp3");
            File.WriteAllBytes(mp3, new byte[1024 * 1024 + 1]);
            Assert.Contains("MaxCompressedAudioMB", Assert.Throws<RpcException>(() => AssetImportRules.CheckSource(mp3, assets, limits)).Message);
            // A source already under Assets is refused; this file stays and makes the name a taken
            // below.
            string inside = Png(Path.Combine(assets, "Textures"), "a.png");
            Assert.Contains("already inside", Assert.Throws<RpcException>(() => AssetImportRules.CheckSource(inside, assets, limits)).Message);
            Assert.NotNull(AssetImportRules.CheckModTotal(assets, 1024 * 1024, limits));

            // A is taken because Textures/a.png exists and names compare without case, so the
            // first free choice is A (1) with suffix 1.
            ImportDestination first = AssetImportRules.ChooseFree(assets, AssetImportKind.Texture, "A", ".png", 0, null);
            Assert.Equal(("A (1)", 1), (first.Stem, first.Suffix));
            // The last argument reports names taken elsewhere; with a (1) claimed, the next free
            // name is a (2).
            Assert.Equal("a (2)", AssetImportRules.ChooseFree(assets, AssetImportKind.Texture, "a", ".png", 0, s => s == "a (1)").Stem);
            File.WriteAllText(Path.Combine(assets, "Textures", "B.PNG.pmeta"), "{}");
            // A sidecar alone, even with an upper-case extension, makes B taken.
            Assert.Equal("B (1)", AssetImportRules.ChooseFree(assets, AssetImportKind.Texture, "B", ".png", 0, null).Stem);
            // With a and a (1) through a (20) all taken, ChooseFree throws ALREADY_EXISTS.
            for (int n = 1; n <= 20; n++) File.WriteAllText(Path.Combine(assets, "Textures", "a (" + n + ").png"), "");
            Assert.Equal("ALREADY_EXISTS", Assert.Throws<RpcException>(() => AssetImportRules.ChooseFree(assets, AssetImportKind.Texture, "a", ".png", 0, null)).Code);

            // The sidecar is written after BeforeMetaStep, as an import would, so Rollback deletes
            // both files and reports them by name.
            var source = AssetImportRules.CheckSource(Png(dir, "c.png"), assets, limits);
            var created = AssetImportRules.CopyIntoMod(source, assets, "C", null, limits);
            created.BeforeMetaStep();
            File.WriteAllText(created.Destination.MetaPath, "{}");
            var report = AssetImportRules.Rollback(created);
            Assert.Equal(new[] { "C.png", "C.png.pmeta" }, report.Deleted);
            Assert.False(File.Exists(created.Destination.FullPath));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RemovalRules()
    {
        // Facts for an external asset under /m/Assets; each case changes one fact to trip one
        // refusal, and Check returns null only when removal is allowed.
        RemovalFacts Facts(string cls, string file) => new RemovalFacts
        {
            IsExternal = true, ClassName = cls, FilePath = file, AssetsFolder = "/m/Assets",
        };
        Assert.Null(AssetRemovalRules.Check(Facts("PummelTexture", "/m/Assets/Textures/a.png")));
        Assert.Contains("built-in", AssetRemovalRules.Check(new RemovalFacts { IsBuiltIn = true, IsExternal = true }));
        Assert.Contains("PummelVisualScript", AssetRemovalRules.Check(Facts("PummelVisualScript", "/m/Assets/a.vs")));
        Assert.Contains("strictly inside", AssetRemovalRules.Check(Facts("PummelTexture", "/elsewhere/a.png")));
        // A texture whose file sits in Prefabs is refused because folder and class disagree.
        Assert.Contains("does not match", AssetRemovalRules.Check(Facts("PummelTexture", "/m/Assets/Prefabs/a.pfab")));
        var prop = Facts("PummelProp", "/m/Assets/Props/a.obj");
        prop.HasNested = true;
        prop.NestedPath = "/m/Assets/Props/b.obj";
        // A prop whose nested mesh path differs from its own file is refused.
        Assert.Contains("nested mesh", AssetRemovalRules.Check(prop));
        var open = Facts("PummelPrefab", "/m/Assets/Prefabs/a.pfab");
        open.IsOpenPrefab = true;
        Assert.Contains("being edited", AssetRemovalRules.Check(open));
    }

    /// <summary>
    /// _Mode reads as Mode, Emission as off, every key but _Parallax has range 0 to 1, and only the
    /// texture guid "bad" is refused.
    /// </summary>
    private sealed class State : IMaterialState
    {
        public string Mode = "Opaque";
        public object Get(string key) => key == "_Mode" ? Mode : key == "Emission" ? (object)false : null;
        public bool TryRange(string key, out double min, out double max) { min = 0; max = 1; return key != "_Parallax"; }
        public string CheckTexture(string guid) => guid == "bad" ? "not a texture" : null;
    }

    [Fact]
    public void MaterialRulesPlan()
    {
        ShaderRule standard = MaterialRules.ForShader("Standard");
        var state = new State();
        // Four assignments: _Metallic 1.5 and _Color red 2 are clamped into 0 to 1, and _Mode
        // cutout in the same plan admits _Cutoff though the state says Opaque.
        MaterialPlan plan = MaterialRules.Plan(standard, JObject.Parse("{\"_Metallic\": 1.5, \"_Color\": [2, 0.5, 0], \"_Mode\": \"cutout\", \"_Cutoff\": 0.3}"), state);
        Assert.Equal(4, plan.Assignments.Count);
        Assert.Contains(plan.Clamped, c => c.Key == "_Metallic");
        Assert.Contains(plan.Clamped, c => c.Key == "_Color.r");
        // Alone, _Cutoff is refused while the mode is Opaque and accepted once it reads Cutout.
        Assert.Throws<RpcException>(() => MaterialRules.Plan(standard, JObject.Parse("{\"_Cutoff\": 0.3}"), state));
        state.Mode = "Cutout";
        Assert.Single(MaterialRules.Plan(standard, JObject.Parse("{\"_Cutoff\": 0.3}"), state).Assignments);
        // An unknown property, a rejected texture, or _EmissionColor while Emission is off refuses
        // the whole plan; shader lookup is case-sensitive.
        Assert.Throws<RpcException>(() => MaterialRules.Plan(standard, JObject.Parse("{\"_Shine\": 1}"), state));
        Assert.Throws<RpcException>(() => MaterialRules.Plan(standard, JObject.Parse("{\"_MainTex\": \"bad\"}"), state));
        Assert.Throws<RpcException>(() => MaterialRules.Plan(standard, JObject.Parse("{\"_EmissionColor\": [1, 1, 1]}"), state));
        Assert.Null(MaterialRules.ForShader("standard"));
    }
}
