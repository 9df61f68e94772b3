// Stand-in only: boots the game's registries, builds the vanilla prefabs src/ reads, spawns objects and plays the player's part.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using MagicaCloth2;

public static class StandIn
{
    public static readonly List<string> Messages = new();
    static bool booted;

    public static void Boot(string[] args)
    {
        if (booted) return;
        booted = true;
        // Unity's SystemInfo.graphicsDeviceType is read-only and reports Null by itself when the
        // player starts with -nographics; here the stubbed property is set from the argument
        // instead.
        if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        ZNet.instance = new ZNet { m_uid = System.Random.Shared.NextInt64(1, long.MaxValue) };
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        TextInput.instance = new TextInput();

        foreach (var n in new[] { "Wood", "FineWood", "Iron", "Coal", "Raspberry", "BronzeNails" }) Item(n, 0);
        Model(Item("LeatherScraps", 0).gameObject, "model", Mat("leatherscraps"));
        var bench = Piece("piece_workbench", null, typeof(CraftingStation)).GetComponent<CraftingStation>();
        Piece("woodwall", "woodwall", typeof(WearNTear));
        Piece("woodiron_beam", "Ironbeam_mat", typeof(WearNTear));
        Piece("piece_chest_wood", "woodchest", typeof(Container), typeof(WearNTear), typeof(BoxCollider), typeof(LODGroup), typeof(Animator))
            .GetComponent<Container>().m_name = "$piece_chestwood";
        Piece("piece_chest_barrel", "barrelplayer_mat", typeof(Container), typeof(WearNTear)).GetComponent<Container>().m_name = "$piece_chestbarrel";
        var banner = Mat("Banner_Border_RedWhite_1_mat");
        banner.mainTexture = Tex(64, 64, new Color32(180, 40, 40, 255));
        banner.color = Color.white;
        foreach (var p in new[] { "_SwayDistance", "_RippleDistance", "_PushDistance", "_BumpScale" }) banner.SetFloat(p, 1);
        Model(Piece("piece_banner04", null, typeof(WearNTear), typeof(BoxCollider)), "model", banner);

        var throne = Piece("piece_throne01", "throne_mat", typeof(Chair), typeof(WearNTear), typeof(BoxCollider));
        throne.GetComponent<Chair>().m_attachPoint = Child(throne, "attach_point", new Vector3(0, .5f, 0)).transform;
        var tp = throne.GetComponent<Piece>();
        tp.m_comfort = 3; tp.m_craftingStation = bench;
        tp.m_resources = new[] { Req("FineWood", 20), Req("Iron", 4) };

        var sign = Piece("sign", "itemstand", typeof(Sign));
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(Child(sign, "Canvas", default).transform, false);
        var widget = sign.GetComponent<Sign>().m_textWidget = text.AddComponent<TextMeshProUGUI>();
        widget.fontSharedMaterial = Mat("sign_font");

        // CapeLinen: a seamed, skinned, styled cape with a LeftShoulder bone and cloth built from the mesh.
        var cape = Item("CapeLinen", 4).gameObject;
        var skin = Child(cape, "attach_skin", default);
        var capeObject = Child(skin, "cape", default);
        var shoulder = Child(skin, "LeftShoulder", new Vector3(.3f, 0, 0)).transform;
        var smr = capeObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = CapeMesh();
        smr.sharedMesh.bindposes = new[] { Matrix4x4.TRS(shoulder.localPosition, Quaternion.identity, Vector3.one).inverse };
        smr.bones = new[] { shoulder };
        smr.sharedMaterial = Styled("CapeLinen_mat", 256, 512);
        capeObject.AddComponent<ItemStyle>();
        capeObject.AddComponent<MagicaCloth>().GetSerializeData2().preBuildData.uniquePreBuildData.renderSetupDataList
            .Add(new RenderSetupData.UniqueSerializationData { originalMesh = smr.sharedMesh });

        foreach (var (n, variants) in new[] { ("ShieldWood", 7), ("ShieldBanded", 7), ("ShieldWoodTower", 3) })
            Model(Item(n, variants).gameObject, "attach", Styled(n + "_mat", 256, 256)).gameObject.AddComponent<ItemStyle>();

        foreach (var n in new[] { "VikingShip", "VikingShip_Ashlands" })
        {
            var ship = P(n, typeof(ZNetView), typeof(Rigidbody), typeof(Ship));
            var rb = ship.GetComponent<Rigidbody>();
            rb.centerOfMass = new Vector3(0, .4f, -.3f); rb.inertiaTensor = new Vector3(900, 1100, 250);
            var visual = Child(Child(ship, "ship", default), "visual", default);
            Model(Child(visual, "hull_new", default), "skull_head", Mat("skull_head_mat"));
            var mast = ship.GetComponent<Ship>().m_mastObject = Child(visual, "Mast", new Vector3(0, 1, 0));
            Model(mast, "mast", Mat("mast_wood"));
            var sail = Child(mast, "Sail", new Vector3(0, 1, 0));
            var m = Mat(n == "VikingShip" ? "sail_mat" : "ashlands_sail");
            m.mainTexture = SailTexture();
            Renderer r;
            if (n == "VikingShip") { m.SetFloat("_Cull", 0); var s = sail.AddComponent<SkinnedMeshRenderer>(); s.sharedMesh = Quad(); r = s; }
            else { sail.AddComponent<MeshFilter>().sharedMesh = Quad(); r = sail.AddComponent<MeshRenderer>(); }
            r.sharedMaterial = m;
        }

        var player = P("Player", typeof(ZNetView), typeof(Player), typeof(VisEquipment), typeof(BoxCollider));
        player.GetComponent<VisEquipment>().m_leftHand = Child(player, "LeftHand", new Vector3(-.3f, 1, 0)).transform;
        P("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
    }

    public static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, rotation);

    public static Player SpawnPlayer(Vector3 position)
    {
        var p = Spawn("Player", position, Quaternion.identity).GetComponent<Player>();
        p.m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
        return Player.m_localPlayer = p;
    }

    // Types the text into the open prompt and confirms it.
    public static void EnterText(string text)
    {
        var receiver = TextInput.instance.m_receiver;
        TextInput.instance.m_receiver = null;
        receiver.SetText(text);
    }

    public static VariantDialog OpenVariantDialog(ItemDrop.ItemData item)
    {
        var dialog = new GameObject("VariantDialog", typeof(RectTransform)).AddComponent<VariantDialog>();
        var list = new GameObject("ItemList", typeof(RectTransform));
        list.transform.SetParent(dialog.transform, false);
        dialog.m_listRoot = (RectTransform)list.transform;
        dialog.Setup(item);
        return dialog;
    }

    static GameObject P(string name, params Type[] components)
    {
        var g = Engine.NewPrefab(name);
        foreach (var t in components) g.AddComponent(t);
        ZNetScene.instance.m_prefabs.Add(g);
        return g;
    }
    static GameObject Piece(string name, string material, params Type[] components)
    {
        var g = P(name, new[] { typeof(ZNetView), typeof(Piece) }.Concat(components).ToArray());
        if (material != null) Model(g, "model", Mat(material));
        return g;
    }
    static ItemDrop Item(string name, int variants)
    {
        var d = P(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        ObjectDB.instance.m_items.Add(d.gameObject);
        d.m_itemData.m_dropPrefab = d.gameObject;
        d.m_itemData.m_shared.m_variants = variants;
        d.m_itemData.m_shared.m_icons = Enumerable.Range(0, variants)
            .Select(i => Sprite.Create(Tex(32, 32, new Color32((byte)(30 * i), 90, 60, 255)), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f))).ToArray();
        return d;
    }
    static Piece.Requirement Req(string item, int amount) => new() { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };
    static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = position;
        return g;
    }
    static MeshRenderer Model(GameObject parent, string name, Material material)
    {
        var r = Child(parent, name, default).AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        return r;
    }
    static Material Mat(string name) => new(Shader.Find("Standard")) { name = name };
    static Texture2D Tex(int w, int h, Color32 c) { var t = Texture2D.Filled(w, h, c); t.Apply(false, true); return t; }
    static Material Styled(string name, int w, int h)
    {
        var m = Mat(name);
        m.mainTexture = Tex(64, 64, new Color32(200, 190, 170, 255));
        m.SetTexture("_StyleTex", Tex(w, h, new Color32(120, 110, 100, 255)));
        m.SetFloat("_UseStyles", 1);
        m.SetFloat("_Style", 0);
        return m;
    }
    // Opaque cloth inside a transparent 8-pixel border, unreadable like the game's.
    static Texture2D SailTexture()
    {
        var t = Texture2D.Filled(64, 64, new Color32(0, 0, 0, 0));
        var p = t.GetPixels32();
        for (int y = 8; y < 56; y++) for (int x = 8; x < 56; x++) p[y * 64 + x] = new Color32(220, 200, 160, 255);
        t.SetPixels32(p);
        t.Apply(false, true);
        return t;
    }
    static Mesh Quad() => new()
    {
        name = "sail",
        vertices = new[] { new Vector3(-1, 0), new Vector3(1, 0), new Vector3(-1, 2), new Vector3(1, 2) },
        uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
        triangles = new[] { 0, 2, 1, 2, 3, 1 },
    };
    // A 5x5 grid, x -0.5..0.5 with the seam at x 0, both halves mapped onto the u left of the seam,
    // plus a collar quad outside the cloth (u 0.9).
    static Mesh CapeMesh()
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        for (int row = 0; row < 5; row++)
            for (int col = 0; col < 5; col++)
            {
                float x = col * .25f - .5f, y = row * .25f;
                v.Add(new Vector3(x, y, 0)); uv.Add(new Vector2(.5f - Math.Abs(x) * .5f, y));
                if (row < 4 && col < 4) { int a = row * 5 + col; t.AddRange(new[] { a, a + 5, a + 1, a + 1, a + 5, a + 6 }); }
            }
        foreach (var (x, y) in new[] { (-.1f, 1f), (.1f, 1f), (-.1f, 1.1f), (.1f, 1.1f) }) { v.Add(new Vector3(x, y, -.05f)); uv.Add(new Vector2(.9f, y - .1f)); }
        t.AddRange(new[] { 25, 27, 26, 26, 27, 28 });
        return new Mesh { name = "CapeLinen_mesh", vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
    }
}
