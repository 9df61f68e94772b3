/*
 * Builds and registers a 16-slot storage barrel piece by cloning the wooden chest prefab,
 * stripping its children, colliders, LOD groups and animators, and putting the bundle's barrel
 * visual in their place. The clone then gets donor materials, a convex twelve-sided hull as its
 * interaction collider carrying a LabelledContainer, four snap points, and wear settings that
 * reuse the visual for every damage state. With a graphics device present, a curved text label is
 * added and an icon is rendered from the visual before the piece goes to the hammer table. Any
 * exception destroys the half-built clone and is logged rather than rethrown.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanholdDecor
{
    internal static class BarrelRegistry
    {
        internal static void Register(AssetBundle bundle, ManualLogSource log) {
            GameObject barrel = null;
            try {
                // The donor is only instantiated under the clone later, so a missing asset stops
                // registration before any prefab is cloned.
                var donor=bundle.LoadAsset<GameObject>("assets/prefabs/clan_barrel_visual.prefab");
                if(!donor)throw new InvalidOperationException("Barrel visual missing in bundle");
                CustomLocalization loc=LocalizationManager.Instance.GetLocalization();
                loc.AddTranslation("German",new System.Collections.Generic.Dictionary<string,string>{
                    ["clanhold_barrel"]="Clan-Vorratsfass",
                    ["clanhold_barrel_description"]="Kleines Lagerfass. 16 Fächer. Gebogenes Beschriftungsfeld.",
                    ["clanhold_barrel_label_prompt"]="Fassbeschriftung (32 Zeichen)"});
                loc.AddTranslation("English",new System.Collections.Generic.Dictionary<string,string>{
                    ["clanhold_barrel"]="Clan storage barrel",
                    ["clanhold_barrel_description"]="Small storage barrel. 16 slots. Curved label board.",
                    ["clanhold_barrel_label_prompt"]="Barrel label (32 characters)"});
                barrel=PrefabManager.Instance.CreateClonedPrefab("clan_storage_barrel_small","piece_chest_wood");
                if(!barrel)throw new InvalidOperationException("Could not clone container base");
                // Children are copied into an array first because destroying them while
                // enumerating the transform would skip entries; DestroyImmediate is needed since
                // this is a prefab that is never run through a frame.
                foreach(var child in barrel.transform.Cast<Transform>().ToArray())UnityEngine.Object.DestroyImmediate(child.gameObject);
                foreach(var existing in barrel.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(existing);
                foreach(var group in barrel.GetComponents<LODGroup>())UnityEngine.Object.DestroyImmediate(group);
                foreach(var animator in barrel.GetComponents<Animator>())UnityEngine.Object.DestroyImmediate(animator);
                barrel.transform.localScale=Vector3.one;
                var container=barrel.GetComponent<Container>();
                container.m_name="$clanhold_barrel";
                // Width 4 and height 4 give the 16 slots promised in the description texts.
                container.m_width=4;
                container.m_height=4;
                container.m_open=null;
                container.m_closed=null;
                container.m_checkGuardStone=true;
                container.m_privacy=Container.PrivacySetting.Public;
                container.m_autoDestroyEmpty=false;
                container.m_defaultItems=new DropTable();
                var visual=UnityEngine.Object.Instantiate(donor,barrel.transform,false);
                visual.name="clan_barrel_visual";
                var wood=Plugin.Donor("woodwall","woodwall");
                var staves=Plugin.Donor("piece_chest_barrel","barrelplayer_mat");
                var label=Plugin.Donor("sign","itemstand");
                var iron=Plugin.Donor("woodiron_beam","Ironbeam_mat");
                // Material names are tested in a fixed order, so a name containing both "Barrel"
                // and "Metal" gets the stave material; any name matching none of the three falls
                // back to the wood material.
                foreach(var renderer in visual.GetComponentsInChildren<Renderer>(true))renderer.sharedMaterials=renderer.sharedMaterials.Select(m=>m.name.Contains("Barrel")?staves:(m.name.Contains("Metal")?iron:(m.name.Contains("Label")?label:wood))).ToArray();
                var hit=new GameObject("clan_barrel_interaction");
                hit.transform.SetParent(barrel.transform,false);
                // The interaction object sits on the "piece" layer, so the hull collider, not the
                // removed chest colliders, is what gets hit when aiming at the barrel.
                hit.layer=LayerMask.NameToLayer("piece");
                var collider=hit.AddComponent<MeshCollider>();
                collider.sharedMesh=MakeHull();
                collider.convex=true;
                var handler=hit.AddComponent<LabelledContainer>();
                handler.NameToken="$clanhold_barrel";
                handler.PromptToken="$clanhold_barrel_label_prompt";
                // Snap points at the base, the top at 1.1 and both sides at mid height 0.55 with x
                // ±0.49, matching the hull height and its widest radius of 0.515.
                foreach(var point in new[]{Vector3.zero,new Vector3(0,1.1f,0),new Vector3(-0.49f,0.55f,0),new Vector3(0.49f,0.55f,0)}){
                    var snap=new GameObject("_snappoint"){tag="snappoint"};
                    snap.transform.SetParent(barrel.transform,false);
                    snap.transform.localPosition=point;
                }
                var wear=barrel.GetComponent<WearNTear>();
                // All three wear states point at the same visual, so damage never swaps the model;
                // the fragment roots use it too.
                wear.m_new=wear.m_worn=wear.m_broken=visual;
                wear.m_nonSolidRenderers.Clear();
                wear.m_wet=wear.m_snow=wear.m_snowWorn=wear.m_snowBroken=null;
                wear.m_fragmentRoots=new[]{visual};
                wear.m_supports=true;
                wear.m_noSupportWear=true;
                wear.m_noRoofWear=false;
                wear.m_comOffset=new Vector3(0,0.55f,0);
                ContainerOpening.Configure(barrel,visual,true);
                Sprite icon=null;
                // Without a graphics device, as on a headless server, neither the label nor the
                // icon is built and the piece registers with a null icon.
                if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null){
                    AddLabel(visual,hit,handler);
                    // UseCache is off so every start renders a fresh icon; a null result aborts
                    // the whole registration through the catch below.
                    icon=RenderManager.Instance.Render(new RenderManager.RenderRequest(visual){Width=256,Height=256,Rotation=Quaternion.Euler(15,-25,0),UseCache=false,ParticleSimulationTime=-1});
                    if(!icon)throw new InvalidOperationException("Own barrel icon render failed");
                    icon.name="clanhold_barrel_icon";
                }
                var piece=new CustomPiece(barrel,false,new PieceConfig{
                    Name="$clanhold_barrel",Description="$clanhold_barrel_description",PieceTable="Hammer",Category="Clanbau",
                    Usage=new[]{PieceUsages.Storage,PieceUsages.Furniture},CraftingStation="piece_workbench",Icon=icon,
                    Requirements=new[]{
                        new RequirementConfig("Wood",8,0,true),
                        new RequirementConfig("BronzeNails",2,0,true)}});
                if(!PieceManager.Instance.AddPiece(piece))throw new InvalidOperationException("Barrel registration refused");
                log.LogInfo("CLANHOLD_BARREL_REGISTERED: clan_storage_barrel_small; 4x4 slots; v04 curved board and text; own icon");
            } catch(Exception exception) {
                // The barrel is still null if the failure came before cloning, so only an existing
                // clone is destroyed.
                if(barrel)UnityEngine.Object.Destroy(barrel);
                log.LogError("Clanhold barrel registration failed: "+exception);
            }
        }
        /// <summary>
        /// Needs the sign prefab to be registered; a missing sign, text widget or any of the four
        /// label_axis_* transforms throws, and Register's catch handles it.
        /// </summary>
        private static void AddLabel(GameObject visual,GameObject hit,LabelledContainer handler){
            var template=PrefabManager.Instance.GetPrefab("sign").GetComponent<Sign>();
            if(!template||!template.m_textWidget)throw new InvalidOperationException("Sign text template missing");
            var canvas=new GameObject("clan_barrel_label_canvas",typeof(RectTransform),typeof(Canvas));
            // The canvas hangs under the interaction object, not the visual, so the handler and
            // its label share one hierarchy.
            canvas.transform.SetParent(hit.transform,false);
            canvas.GetComponent<Canvas>().renderMode=RenderMode.WorldSpace;
            canvas.transform.localPosition=new Vector3(0,0.57f,0.51f);
            canvas.transform.localRotation=Quaternion.Euler(0,180,0);
            // At scale 0.01 the 72 by 24.5 text rect below measures 0.72 by 0.245 world units,
            // placed 0.51 in front of centre at mid height and turned 180 degrees to face outward.
            canvas.transform.localScale=Vector3.one*0.01f;
            var text=UnityEngine.Object.Instantiate(template.m_textWidget,canvas.transform,false);
            // Centring pivot and both anchors lets a zero local position put the text exactly on
            // the canvas origin.
            text.rectTransform.pivot=text.rectTransform.anchorMax=text.rectTransform.anchorMin=new Vector2(0.5f,0.5f);
            text.transform.localPosition=Vector3.zero;
            text.transform.localRotation=Quaternion.identity;
            text.transform.localScale=Vector3.one;
            text.rectTransform.sizeDelta=new Vector2(72,24.5f);
            text.richText=true;
            // With no wrapping, auto sizing shrinks long labels between 14 and 2 points to fit one
            // line in the rect.
            text.enableAutoSizing=true;
            text.fontSizeMin=2;
            text.fontSizeMax=14;
            text.textWrappingMode=TextWrappingModes.NoWrap;
            text.alignment=TextAlignmentOptions.Center;
            // The font material is copied so that colour changes here do not change the shared
            // material of every sign.
            text.fontSharedMaterial=new Material(text.fontSharedMaterial){name="clanhold_barrel_font"};
            text.faceColor=Color.white;
            text.color = new Color32(238, 222, 181, 255); // warm parchment gold
            text.text="...";
            var curved=text.gameObject.AddComponent<CurvedBarrelLabel>();
            var axes=visual.GetComponentsInChildren<Transform>(true);
            // Single throws if an axis transform is missing or named twice in the visual.
            curved.BasisOrigin=axes.Single(t=>t.name=="label_axis_origin");
            curved.BasisX=axes.Single(t=>t.name=="label_axis_x");
            curved.BasisY=axes.Single(t=>t.name=="label_axis_y");
            curved.BasisZ=axes.Single(t=>t.name=="label_axis_z");
            handler.Label=text;
        }
        /// <summary>
        /// Builds three rings of 12 vertices at heights 0, 0.55 and 1.1; the middle ring has radius
        /// 0.515 and the outer rings 0.38, giving a bulged barrel that MeshCollider can use as a
        /// convex shape.
        /// </summary>
        private static Mesh MakeHull(){
            var vertices=new System.Collections.Generic.List<Vector3>();
            var triangles=new System.Collections.Generic.List<int>();
            for(int level=0;level<3;level++)for(int index=0;index<12;index++){
                float angle=index*Mathf.PI*2/12,radius=level==1?0.515f:0.38f;
                vertices.Add(new Vector3(Mathf.Cos(angle)*radius,level*0.55f,Mathf.Sin(angle)*radius));
            }
            for(int level=0;level<2;level++)for(int index=0;index<12;index++){
                // The modulo wraps the last quad, so index 11 joins vertex 11 with vertex 0 of the
                // same ring.
                int a=level*12+index,b=level*12+(index+1)%12,a2=a+12,b2=b+12;
                triangles.AddRange(new[]{a,a2,b,b,a2,b2});
            }
            // A fan from the first vertex of a ring over 1..11 makes the 10 triangles that cover a
            // 12-gon; the top fan from vertex 24 lists its indices in reverse so that cap faces
            // the other way.
            for(int index=1;index<11;index++){
                triangles.AddRange(new[]{0,index,index+1});
                triangles.AddRange(new[]{24,24+index+1,24+index});
            }
            var mesh=new Mesh{name="clanhold_barrel_convex_hull"};
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles,0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
