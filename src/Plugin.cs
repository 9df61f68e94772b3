/*
 * Registers building pieces once the game's own prefabs are available: a storage crate cloned from
 * the wood chest and three thrones cloned from the standard throne. Both paths strip the clone of
 * its children, colliders, LOD groups and animators, attach a model from the mod's asset bundle,
 * take materials copied from game prefabs through Donor, add their own box colliders, render an
 * icon when a graphics device exists and hand the piece to Jotunn's PieceManager. The bundle
 * loaded for the crate is then passed to the other registries.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
namespace ClanholdDecor;
/// <summary>
/// Every client and the server must run this mod, and their versions must match up to the minor
/// number.
/// </summary>
[BepInPlugin(Guid,"ClanholdDecor","0.11.1")][BepInDependency("com.jotunn.jotunn","2.30.3")][NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,Jotunn.Utils.VersionStrictness.Minor)]
public sealed class Plugin:BaseUnityPlugin{
 public const string Guid="quadatix.clanholddecor";
 /// <summary>
 /// Applied to the crate root, so every local size and position below shrinks by this factor in the
 /// world.
 /// </summary>
 internal const float CrateScale=.9f;
 /// <summary>
 /// The bundle stays loaded because the registries called at the end of RegisterCrate read from it;
 /// attempted makes RegisterCrate run its body only once.
 /// </summary>
 AssetBundle bundle;bool attempted;
 void Awake(){
  var localization=LocalizationManager.Instance.GetLocalization();
  localization.AddTranslation("English",new(){["clanhold_crate"]="Clan storage crate",["clanhold_crate_description"]="Front-access storage. 32 slots. Stackable.",["clanhold_label_edit"]="Edit label",["clanhold_label_prompt"]="Crate label (32 characters)",["clanhold_label_invalid"]="Use at most 32 visible characters. Color tags allowed; no other formatting or line breaks.",["clanhold_label_rejected"]="Label not saved: access, distance or text changed. Please reopen the label."});
  localization.AddTranslation("German",new(){["clanhold_crate"]="Clan-Lagerkiste",["clanhold_crate_description"]="Lager mit Frontzugriff. 32 Fächer. Stapelbar.",["clanhold_label_edit"]="Beschriften",["clanhold_label_prompt"]="Kistenbeschriftung (32 Zeichen)",["clanhold_label_invalid"]="Maximal 32 sichtbare Zeichen. Farbtags erlaubt; keine andere Formatierung oder Zeilenumbrüche.",["clanhold_label_rejected"]="Nicht gespeichert: Zugriff, Entfernung oder Text geändert. Beschriftung erneut öffnen."});
  // Registration must wait for this event because cloning and Donor both look up the game's
  // prefabs, which do not exist yet during Awake.
  PrefabManager.OnVanillaPrefabsAvailable+=RegisterCrate;
  Logger.LogInfo("ClanholdDecor 0.11.1: crate, barrel, 92 banners, thrones, sails, 21 shield styles and 21 linen cape styles; waiting for vanilla prefabs.");
 }
 /// <summary>
 /// Searches every renderer of the prefab, inactive ones included, for the first material whose
 /// name matches once Unity's " (Instance)" suffix is stripped. It throws if the prefab or the
 /// material is missing. It returns a renamed copy with tiling reset to 1 and offset to 0 on every
 /// texture property, so each call yields a separate material.
 /// </summary>
 internal static Material Donor(string prefab,string name){
  var p=PrefabManager.Instance.GetPrefab(prefab);if(!p)throw new InvalidOperationException("Missing material donor prefab: "+prefab);
  var m=p.GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.sharedMaterials).FirstOrDefault(x=>x&&x.name.Replace(" (Instance)","")==name);
  if(!m)throw new InvalidOperationException("Missing donor material: "+prefab+"/"+name);
  var o=new Material(m){name="clanhold_"+name};foreach(var property in o.GetTexturePropertyNames()){o.SetTextureScale(property,Vector2.one);o.SetTextureOffset(property,Vector2.zero);}return o;
 }
 void RegisterCrate(){
  // Unsubscribing, together with the attempted flag, keeps a second firing of the event from
  // cloning the crate again.
  if(attempted)return;attempted=true;PrefabManager.OnVanillaPrefabsAvailable-=RegisterCrate;GameObject piece=null;
  try{
   var platform=Application.platform==RuntimePlatform.LinuxPlayer?"linux":"windows";
   var path=Path.Combine(Path.GetDirectoryName(Info.Location),"clanhold_"+platform);
   // Falls back to the Windows bundle when no bundle exists for the current platform, and throws
   // only if that file is missing as well.
   if(!File.Exists(path))path=Path.Combine(Path.GetDirectoryName(Info.Location),"clanhold_windows");
   if(!File.Exists(path))throw new FileNotFoundException("Build/copy the matching asset bundle first",path);
   bundle=AssetBundle.LoadFromFile(path);if(!bundle)throw new InvalidOperationException("AssetBundle could not be loaded: "+path);
   var visualPrefab=bundle.LoadAsset<GameObject>("assets/prefabs/clan_crate_visual.prefab");if(!visualPrefab)throw new InvalidOperationException("Crate visual missing in bundle");
   piece=PrefabManager.Instance.CreateClonedPrefab("clan_storage_crate_front","piece_chest_wood");if(!piece)throw new InvalidOperationException("Could not clone wood chest");
   piece.transform.localScale=Vector3.one*CrateScale;
   // DestroyImmediate removes these at once, so the inherited chest model and colliders are
   // already gone when the bundle visual and the new colliders are added.
   foreach(var c in piece.transform.Cast<Transform>().ToArray())UnityEngine.Object.DestroyImmediate(c.gameObject);
   foreach(var c in piece.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(c);
   foreach(var c in piece.GetComponents<LODGroup>())UnityEngine.Object.DestroyImmediate(c);
   foreach(var c in piece.GetComponents<Animator>())UnityEngine.Object.DestroyImmediate(c);
   // An 8 by 4 grid gives the 32 slots named in the description text.
   var container=piece.GetComponent<Container>();container.m_name="$clanhold_crate";container.m_width=8;container.m_height=4;container.m_checkGuardStone=true;container.m_privacy=Container.PrivacySetting.Public;container.m_open=null;container.m_closed=null;
   var visual=UnityEngine.Object.Instantiate(visualPrefab,piece.transform,false);visual.name="clan_visual";
   var wood=Donor("woodwall","woodwall");var label=Donor("sign","itemstand");var iron=Donor("woodiron_beam","Ironbeam_mat");
   // Names containing "Metal" get the iron copy, then names containing "Label" get the sign's
   // itemstand copy, and every other slot gets wood. A name containing both words therefore gets
   // iron.
   foreach(var r in visual.GetComponentsInChildren<Renderer>(true))r.sharedMaterials=r.sharedMaterials.Select(mat=>mat.name.Contains("Metal")?iron:mat.name.Contains("Label")?label:wood).ToArray();
   // Every wear state points at the same visual, so damage never swaps the model, and breaking
   // fragments that visual.
   var wnt=piece.GetComponent<WearNTear>();wnt.m_new=visual;wnt.m_worn=visual;wnt.m_broken=visual;wnt.m_nonSolidRenderers.Clear();wnt.m_wet=null;wnt.m_snow=null;wnt.m_snowWorn=null;wnt.m_snowBroken=null;wnt.m_fragmentRoots=new[]{visual};
   wnt.m_supports=true;wnt.m_noSupportWear=true;wnt.m_noRoofWear=false;wnt.m_comOffset=new(0,.5f,0);
   var interaction=new GameObject("clan_interaction");interaction.transform.SetParent(piece.transform,false);interaction.layer=LayerMask.NameToLayer("piece");
   // CrateScale/.9f equals 1 at the current scale, so the outer box is 2 by 1 by 1.02 units around
   // half height. After the root scale of 0.9 that is 1.8 by 0.9 by about 0.92 metres.
   var outer=interaction.AddComponent<BoxCollider>();outer.center=new(0,.5f,0);outer.size=new(CrateScale/.9f*2f,CrateScale/.9f*1f,CrateScale/.9f*1.02f);
   // The front panel box spans z from 0.49 to 0.62. It overlaps the outer box, whose front face is
   // at 0.51, and sticks out slightly in front of it.
   var front=interaction.AddComponent<BoxCollider>();front.center=new(0,.5f,.555f);front.size=new(1.7f,.85f,.13f);
   var labelled=interaction.AddComponent<LabelledContainer>();
   // Five snap points: bottom centre, top centre at height 1, the left and right faces at x ±1 and
   // the back face. There is none on the front face.
   foreach(var p in new[]{new Vector3(0,0,0),new Vector3(0,1,0),new Vector3(-1,.5f,0),new Vector3(1,.5f,0),new Vector3(0,.5f,-.5f)})
   {var s=new GameObject("_snappoint"){tag="snappoint"};s.transform.SetParent(piece.transform,false);s.transform.localPosition=p;}
   // A Null graphics device means a headless run. The label and icon are then skipped, and
   // labelled.Label stays null, which the check after ContainerOpening.Configure handles.
   if(SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null){
    var sign=PrefabManager.Instance.GetPrefab("sign").GetComponent<Sign>();if(!sign||!sign.m_textWidget)throw new InvalidOperationException("Vanilla sign text template missing");
    var canvasObject=new GameObject("clan_label_canvas",typeof(RectTransform),typeof(Canvas));canvasObject.transform.SetParent(interaction.transform,false);
    // Rotated 180° about Y so the text faces out of the front. At scale 0.01, the 106 by 21 text
    // box becomes 1.06 by 0.21 units, about 0.95 by 0.19 metres after the crate scale.
    canvasObject.GetComponent<Canvas>().renderMode=RenderMode.WorldSpace;canvasObject.transform.localPosition=new(0,.795f,.6f);canvasObject.transform.localRotation=Quaternion.Euler(0,180,.974f);canvasObject.transform.localScale=Vector3.one*.01f;
    var text=UnityEngine.Object.Instantiate(sign.m_textWidget,canvasObject.transform,false);
    text.rectTransform.anchorMin=text.rectTransform.anchorMax=new(.5f,.5f);text.rectTransform.pivot=new(.5f,.5f);text.rectTransform.localPosition=Vector3.zero;text.rectTransform.localRotation=Quaternion.identity;text.rectTransform.localScale=Vector3.one;text.rectTransform.sizeDelta=new(106,21);
    // The text gets its own copy of the sign's font material instead of sharing the game's
    // material.
    text.richText=true;text.enableAutoSizing=true;text.fontSharedMaterial=new(text.fontSharedMaterial){name="clanhold_label_font"};
    text.faceColor=new Color32(255,255,255,255);text.color=new Color32(238,222,181,255);text.fontSizeMin=3;text.fontSizeMax=18;
    text.alignment=TextAlignmentOptions.Center;text.text="...";labelled.Label=text;
   }
   // The label canvas moves under the transform returned by Configure and keeps its world
   // placement (worldPositionStays true), so it moves with that transform from then on.
   var door=ContainerOpening.Configure(piece,visual,false);if(labelled.Label)labelled.Label.GetComponentInParent<Canvas>(true).transform.SetParent(door,true);
   Sprite icon=null;if(SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null){
    icon=RenderManager.Instance.Render(new RenderManager.RenderRequest(visual){Width=256,Height=256,Rotation=Quaternion.Euler(20,-30,0),UseCache=false,ParticleSimulationTime=-1});
    if(!icon||icon.rect.width==0)throw new InvalidOperationException("Own crate icon could not be rendered");icon.name="clanhold_crate_icon";Logger.LogInfo("CLANHOLD_ICON_READY: own model, 256x256, front/side view");
   }
   // Ten FineWood and two Iron. The fourth argument makes both recoverable when the piece is
   // removed. Icon is null on a headless run.
   PieceConfig pc=new();pc.Name="$clanhold_crate";pc.Description="$clanhold_crate_description";pc.PieceTable="Hammer";pc.Category="Clanbau";pc.CraftingStation="piece_workbench";pc.Icon=icon;pc.Requirements=new[]{new RequirementConfig("FineWood",10,0,true),new RequirementConfig("Iron",2,0,true)};
   var cp=new CustomPiece(piece,false,pc);if(!PieceManager.Instance.AddPiece(cp))throw new InvalidOperationException("Piece registration refused");Logger.LogInfo("CLANHOLD_REGISTERED: clan_storage_crate_front; inventory 8x4; original materials; scale 0.90; own client icon.");
  }catch(Exception e){if(piece)UnityEngine.Object.Destroy(piece);Logger.LogError("Clanhold crate registration failed: "+e);}
  // Each registry runs only if the bundle loaded. A crate failure after that point still leaves
  // the bundle available to them.
  if(bundle)BannerRegistry.Register(bundle,Logger);if(bundle)BarrelRegistry.Register(bundle,Logger);if(bundle)RavenThroneRegistry.Register(bundle,Logger);if(bundle)NativeShipCustomization.Register(bundle,Logger);if(bundle)ShieldStyleRegistry.Register(bundle,Logger);if(bundle)CapeStyleRegistry.Register(bundle,Logger);
 }
}
/// <summary>
/// Clones the game's standard throne three times and keeps its Chair, comfort, recipe and crafting
/// station. Only the model, colliders, seat point, names and icon are replaced.
/// </summary>
internal static class RavenThroneRegistry{
 internal const string VisualName="clan_throne_visual";
 internal static readonly string[] Ids={"clan_raven_throne","clan_raven_throne_relief","clan_raven_throne_grove"};
 /// <summary>
 /// Caches throne materials by full source material name across all thrones, so a slot material
 /// seen again reuses the same built material.
 /// </summary>
 static readonly Dictionary<string,Material> Surfaces=new();
 internal static void Register(AssetBundle bundle,BepInEx.Logging.ManualLogSource log){
  // Each throne has its own try block, so one failing throne does not stop the others.
  for(int i=0;i<Ids.Length;i++){try{
   string id=Ids[i];var root=PrefabManager.Instance.CreateClonedPrefab(id,"piece_throne01");
   // Records the game's seat point in root-local position and rotation before ClearVisual destroys
   // the children.
   var vanilla=root.GetComponent<Chair>();Vector3 attach=root.transform.InverseTransformPoint(vanilla.m_attachPoint.position);Quaternion attachRotation=Quaternion.Inverse(root.transform.rotation)*vanilla.m_attachPoint.rotation;
   ClearVisual(root);var visual=Visual(bundle,"assets/prefabs/"+id+"_visual.prefab",root);
   // The model must contain exactly one attach_sit and one front_direction, or Single throws. If
   // the front marker lies behind the root (negative z), the model is turned 180° so it faces +z,
   // and the seat check below measures the turned model.
   var modelSit=visual.GetComponentsInChildren<Transform>(true).Single(t=>t.name=="attach_sit");var front=visual.GetComponentsInChildren<Transform>(true).Single(t=>t.name=="front_direction");if(root.transform.InverseTransformPoint(front.position).z<0)visual.transform.localRotation=Quaternion.Euler(0,180,0);
   var attachObject=new GameObject("attach_sit_runtime");attachObject.transform.SetParent(root.transform,false);attachObject.transform.localPosition=attach;attachObject.transform.localRotation=attachRotation;
   // The model's own seat marker must lie within 2 cm of the recorded seat point, otherwise this
   // throne is not registered.
   if(Vector3.Distance(root.transform.InverseTransformPoint(modelSit.position),attach)>.02f)throw new Exception("Throne geometry attachment differs from native character root");
   var chair=root.GetComponent<Chair>();chair.m_attachPoint=attachObject.transform;chair.m_name="$"+id;chair.m_detachOffset=new(0,.1f,1.15f);chair.m_useDistance=2;
   Wear(root,visual,new(0,.65f,0));
   // Seat block from height 0 to 0.44, and a 2.1-unit back panel from about 0.43 to 2.53 set 0.308
   // behind centre.
   Box(root,new(0,.22f,0),new(1.27f,.44f,.805f));Box(root,new(0,1.48f,-.308f),new(1.14f,2.1f,.175f));
   // Two armrests at x ±0.56, spanning heights 0.49 to 0.82.
   foreach(float x in new[]{-.56f,.56f})Box(root,new(x,.655f,.014f),new(.23f,.33f,.805f));
   var localization=LocalizationManager.Instance.GetLocalization();
   // The name is chosen by the throne's index i from the matching language array, e.g. index 1
   // gives "Raven Seat" or "Rabensitz".
   foreach(string language in new[]{"German","English"})localization.AddTranslation(language,new(){[id]=language=="German"?new[]{"Rabenmantel","Rabensitz","Rabenhain"}[i]:new[]{"Raven Mantle","Raven Seat","Raven Grove"}[i],[id+"_description"]=language=="German"?"Geschnitzter Rabenthron. Komfort wie der normale Thron.":"Carved raven throne. Same comfort as the standard throne."});
   // Copies the game's throne recipe item by item, with no per-level amount and each item
   // recoverable.
   var piece=root.GetComponent<Piece>();var reqs=piece.m_resources.Select(r=>new RequirementConfig(r.m_resItem.gameObject.name,r.m_amount,0,true)).ToArray();
   var config=new PieceConfig{Name="$"+id,Description="$"+id+"_description",PieceTable="Hammer",Category="Clanbau",CraftingStation=piece.m_craftingStation.gameObject.name,Requirements=reqs,Icon=Icon(visual,id+"_icon")};
   if(!PieceManager.Instance.AddPiece(new CustomPiece(root,false,config)))throw new Exception("Throne registration refused");
   log.LogInfo("CLANHOLD_THRONE_REGISTERED: "+id+"; native Chair, comfort="+piece.m_comfort+"; recipe="+string.Join(",",reqs.Select(r=>r.Item+":"+r.Amount)));
  }catch(Exception e){log.LogError("Clanhold raven throne: "+e);}}
 }
 static void ClearVisual(GameObject root){foreach(var t in root.transform.Cast<Transform>().ToArray())UnityEngine.Object.DestroyImmediate(t.gameObject);foreach(var c in root.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(c);foreach(var g in root.GetComponents<LODGroup>())UnityEngine.Object.DestroyImmediate(g);foreach(var a in root.GetComponents<Animator>())UnityEngine.Object.DestroyImmediate(a);}
 /// <summary>
 /// Every mesh renderer is put on the piece layer. Slots named with the SLOT_Throne_ prefix get a
 /// textured surface, and all others get wood. Donor runs once per call, so each throne has its own
 /// wood copy.
 /// </summary>
 static GameObject Visual(AssetBundle bundle,string path,GameObject root)
 {var source=bundle.LoadAsset<GameObject>(path);if(!source)throw new InvalidOperationException("Missing "+path);var v=UnityEngine.Object.Instantiate(source,root.transform,false);v.name=VisualName;var wood=Plugin.Donor("woodwall","woodwall");foreach(var r in v.GetComponentsInChildren<MeshRenderer>(true)){r.gameObject.layer=LayerMask.NameToLayer("piece");r.sharedMaterials=r.sharedMaterials.Select(mat=>mat.name.StartsWith("SLOT_Throne_",StringComparison.Ordinal)?Surface(bundle,mat,wood):wood).ToArray();}return v;}
 /// <summary>
 /// The role is the text between the prefix and the first dot: "SLOT_Throne_leather.001" gives
 /// "leather" and throne_leather.png. wood_trim and stitch both use the wood texture and differ
 /// only by tint.
 /// </summary>
 static Material Surface(AssetBundle bundle,Material source,Material shaderDonor)
 {if(Surfaces.TryGetValue(source.name,out var m))return m;string role=source.name.Substring("SLOT_Throne_".Length).Split('.')[0];string tex=role=="wood_trim"||role=="stitch"?"wood":role;var t=bundle.LoadAsset<Texture2D>("assets/textures/thrones/throne_"+tex+".png");if(!t)throw new InvalidOperationException("Missing own throne surface: "+tex);
  m=new Material(shaderDonor){name="clanhold_throne_"+role,mainTexture=t,color=role=="wood_trim"?new Color(1.2f,1.1f,.95f):role=="stitch"?new Color(.65f,.42f,.25f):Color.white};m.mainTextureScale=Vector2.one;m.mainTextureOffset=Vector2.zero;
  // Clears the donor's normal, metallic and emission maps. Only iron gets metallic 0.35, and only
  // leather gets gloss 0.18, against 0.1 for the rest.
  foreach(string prop in new[]{"_BumpMap","_MetallicGlossMap","_MetallicTex","_EmissionMap"})if(m.HasProperty(prop))m.SetTexture(prop,null);if(m.HasProperty("_BumpScale"))m.SetFloat("_BumpScale",0);if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",role=="iron"?.35f:0);if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",role=="leather"?.18f:.1f);
  Surfaces.Add(source.name,m);return m;}
 /// <summary>
 /// Returns null without a graphics device. Otherwise it throws when rendering fails, which stops
 /// that throne's registration.
 /// </summary>
 static Sprite Icon(GameObject visual,string name){if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return null;var icon=RenderManager.Instance.Render(new RenderManager.RenderRequest(visual){Width=256,Height=256,Rotation=Quaternion.Euler(32,-25,0),UseCache=false,ParticleSimulationTime=-1});if(!icon)throw new InvalidOperationException("Could not render "+name);icon.name=name;return icon;}
 /// <summary>
 /// Returns silently when the clone has no WearNTear. Unlike the crate setup, this leaves
 /// m_noRoofWear as cloned.
 /// </summary>
 static void Wear(GameObject root,GameObject visual,Vector3 center){var wear=root.GetComponent<WearNTear>();if(!wear)return;wear.m_new=visual;wear.m_worn=visual;wear.m_broken=visual;wear.m_fragmentRoots=new[]{visual};wear.m_nonSolidRenderers.Clear();wear.m_wet=null;wear.m_snow=null;wear.m_snowWorn=null;wear.m_snowBroken=null;wear.m_supports=true;wear.m_noSupportWear=true;wear.m_comOffset=center;}
 /// <summary>
 /// Each box goes on its own child object on the piece layer, so its center is relative to the
 /// root.
 /// </summary>
 static void Box(GameObject root,Vector3 center,Vector3 size){var c=new GameObject("throne_collision");c.transform.SetParent(root.transform,false);c.layer=LayerMask.NameToLayer("piece");var b=c.AddComponent<BoxCollider>();b.center=center;b.size=size;}
}
