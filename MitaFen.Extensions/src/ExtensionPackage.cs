/*
 * Wraps an extension package's root directory, hash and manifest, and derives feature,
 * instance-type and management-page lists from the manifest's contributions. The private
 * constructor sets only Root, Hash and Manifest. The language, schema, initial-view and icon
 * dictionaries start empty, and Text, Initial, Schema and ValidateView read from them. Static
 * helpers confine relative paths to a root, reject reparse points, enumerate package files under
 * size limits and extract ZIP archives under entry, size and ratio limits. ValidateView walks a
 * view tree and checks each node against the manifest's required features, actions and
 * default-language texts.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MitaFen.ExtensionContracts;
namespace MitaFen.Extensions;
public sealed partial class ExtensionPackage
{
 /// <summary>
 /// Uses the widget's own Id when it declares no instance type, which matches the synthesized
 /// entries in InstanceTypes.
 /// </summary>
 public string BusinessType(WidgetContribution widget)=>widget.InstanceTypeId??widget.Id;
 public static readonly string[] HostCapabilities=["content.read","content.manage","workspace.read","workspace.manage","capture.read","capture.manage","layout.manage","runtime.control","settings.write","lifecycle.background","host.context.read","host.subscriptions","view.control","host.operations","network.local","files.json","host.catalog","host.execute","host.action-state","host.settings.read","host.settings.write"];
 /// <summary>
 /// Single throws if the id is absent or duplicated in that list. An explicit FeatureId wins;
 /// otherwise the kind prefix is added, so widget "clock" without FeatureId yields "widget-clock".
 /// "wrist-summary" looks up wrist pages.
 /// </summary>
 public string Feature(string kind,string id)=>kind switch{"widget"=>Manifest.Contributes.Widgets.Single(w=>w.Id==id).FeatureId??"widget-"+id,"wrist"or"wrist-summary"=>Manifest.Contributes.WristPages.Single(w=>w.Id==id).FeatureId??"wrist-"+id,"action"=>Manifest.Contributes.Actions.Single(w=>w.Id==id).FeatureId??"action-"+id,"provider"=>Manifest.Contributes.Providers.Single(w=>w.Id==id).FeatureId??"provider-"+id,_=>throw new InvalidDataException("未知贡献类别。")};
 /// <summary>
 /// Declared features come first, then one synthesized entry per contribution without FeatureId,
 /// using the same prefixes as Feature so both agree.
 /// </summary>
 public FeatureContribution[] Features=>[.. Manifest.Contributes.Features??[], .. Manifest.Contributes.Widgets.Where(w=>w.FeatureId==null).Select(w=>new FeatureContribution("widget-"+w.Id,w.TitleKey)), .. Manifest.Contributes.WristPages.Where(w=>w.FeatureId==null).Select(w=>new FeatureContribution("wrist-"+w.Id,w.TitleKey)), .. Manifest.Contributes.Actions.Where(w=>w.FeatureId==null).Select(w=>new FeatureContribution("action-"+w.Id,w.LabelKey)), .. (Manifest.Contributes.Providers??[]).Where(p=>p.FeatureId==null).Select(p=>new FeatureContribution("provider-"+p.Id,p.TitleKey))];
 public string Root{get;}
 public string Hash{get;}
 public ExtensionManifest Manifest{get;}
 /// <summary>
 /// Each widget lacking InstanceTypeId becomes its own instance type, with the widget Id as type id
 /// and its multi-instance flag.
 /// </summary>
 public InstanceTypeContribution[] InstanceTypes=>[.. Manifest.Contributes.InstanceTypes??[], .. Manifest.Contributes.Widgets.Where(w=>w.InstanceTypeId==null).Select(w=>new InstanceTypeContribution(w.Id,w.TitleKey,w.SupportsMultipleInstances))];
 public ManagementPageContribution[] ManagementPages=>Manifest.Contributes.ManagementPages??[];
 /// <summary>
 /// Only "vr" and "windows" pass. With Surfaces null, vr is always allowed and windows needs an
 /// InstanceTypeId. Windows also needs an InstanceTypeId or Purpose "connection": a page with
 /// Surfaces ["windows"], no instance type and another purpose is rejected.
 /// </summary>
 public bool AllowsManagementSurface(ManagementPageContribution page,string surface)=>surface is "vr" or "windows"&&(page.Surfaces is null?surface=="vr"||page.InstanceTypeId!=null:page.Surfaces.Contains(surface))&&(surface!="windows"||page.InstanceTypeId!=null||page.Purpose=="connection");
 /// <summary>
 /// Recomputed on each access from the manifest's Api and RequiredFeatures.
 /// </summary>
 public string ApiVersion=>ExtensionCompatibility.Negotiate(Manifest.Api,Manifest.RequiredFeatures);
 /// <summary>
 /// Outer key is a language code compared case-insensitively; inner maps text keys to strings.
 /// </summary>
 readonly Dictionary<string,Dictionary<string,string>> languages=new(StringComparer.OrdinalIgnoreCase);
 readonly Dictionary<string,JsonElement> schemas=new(StringComparer.Ordinal);
 readonly Dictionary<string,ViewDocument> initialViews=new(StringComparer.Ordinal);
 readonly Dictionary<string,byte[]> icons=new(StringComparer.Ordinal);
 public IReadOnlyDictionary<string,byte[]> Icons=>icons;
 ExtensionPackage(string root,string hash,ExtensionManifest manifest){Root=root;Hash=hash;Manifest=manifest;}
 /// <summary>
 /// A null key gives "". A miss in the requested language falls back to the default language. A key
 /// found nowhere yields a placeholder such as "[title]". Indexing the default language throws if
 /// it has no table.
 /// </summary>
 public string Text(string? key,string language="zh-CN")=>key is null?"":languages.TryGetValue(language,out var values)&&values.TryGetValue(key,out var text)?text:languages[Manifest.DefaultLanguage].GetValueOrDefault(key,"["+key+"]");
 /// <summary>
 /// Literal text takes precedence over a key.
 /// </summary>
 public string Text(UiText? text,string language)=>text?.Text??Text(text?.Key,language);
 public ViewDocument Initial(string path)=>initialViews.TryGetValue(path,out var v)?v:throw new InvalidDataException("未注册的初始视图。");
 /// <summary>
 /// Throws KeyNotFoundException for an action with no registered schema.
 /// </summary>
 public JsonElement Schema(string action)=>schemas[action];
 public static string Resolve(string root,string relative)
 {
  // Only forward-slash relative paths are accepted; drive letters and backslashes are refused
  // before any segment check.
  if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||relative.Contains(':')||Path.IsPathRooted(relative))throw new InvalidDataException("包路径必须为相对路径。");
  var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  var parts=relative.Split('/');
  // Each segment is vetted. Empty segments (from "a//b" or a trailing slash), dot segments,
  // trailing dots or spaces, and device names such as "nul.txt" all throw.
  foreach(var p in parts)if(p is ""or"."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(p,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)",RegexOptions.IgnoreCase))throw new InvalidDataException("不安全的包文件名。");
  var full=Path.GetFullPath(Path.Combine(root,relative));
  // The root carries a trailing separator, so a sibling like "pkg-x" cannot pass as being inside
  // "pkg".
  if(!full.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("路径越界。");
  RejectLinks(root);
  var current=root;
  // Every existing component from the root down is checked for reparse points; components that do
  // not exist yet are skipped by RejectLinks.
  foreach(var part in parts){current=Path.Combine(current,part);RejectLinks(current);}
  return full;
 }
 public static void RejectLinks(string path)
 {
  // Paths that do not exist are silently accepted.
  if((File.Exists(path)||Directory.Exists(path))&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("扩展路径不能包含链接。");
 }
 public static string[] Files(string root)
 {
  RejectLinks(root);
  var files=new List<string>();
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  var pending=new Stack<string>();
  pending.Push(root);
  long total=0;
  int entries=0;
  while(pending.TryPop(out var directory))
  {
   // Counts directories popped from the stack, not files.
   if(++entries>4096)throw new InvalidDataException("扩展目录过多。");
   foreach(var path in Directory.EnumerateFileSystemEntries(directory))
   {
    RejectLinks(path);
    // Forward slashes let Resolve accept the relative path on Windows too.
    var relative=Path.GetRelativePath(root,path).Replace('\\','/');
    Resolve(root,relative);
    // Case-insensitive comparison catches names differing only by case, which would collide on
    // case-insensitive file systems.
    if(!seen.Add(relative))throw new InvalidDataException("扩展路径大小写冲突。");
    if(Directory.Exists(path))pending.Push(path);
    else
    {
     var length=new FileInfo(path).Length;total+=length;
     // Limits are 128 MiB per file, 256 MiB in total and 4096 files.
     if(length>128*1024*1024||total>256L*1024*1024||files.Count>=4096)throw new InvalidDataException("扩展包过大。");
     files.Add(relative);
    }
   }
  }
  // Ordinal sort gives a result independent of enumeration order.
  files.Sort(StringComparer.Ordinal);
  return files.ToArray();
 }
 public void ValidateView(ViewDocument document)
 {
  if(document.SchemaVersion!=1||document.Root is null)throw new InvalidDataException("invalid_view");
  if(document.ClosePolicy is not ("preserve"or"discard"or"confirm"))throw new InvalidDataException("无效的页面关闭策略。");
  // Shared by every recursive Validate call, so counts and id uniqueness span the whole document.
  int nodes=0;
  var ids=new HashSet<string>();
  Validate(document.Root,0,false,false);
  // Size is checked last, on the serialized form, against 512 KiB.
  if(JsonSerializer.SerializeToUtf8Bytes(document,ExtensionJson.Options).Length>512*1024)throw new InvalidDataException("界面过大。");
  void Validate(UiNode node,int depth,bool form=false,bool collection=false)
  {
   if(node.Variant is { } variant)
   {
    if(!Manifest.RequiredFeatures.Contains("ui.presentation"))throw new InvalidDataException($"节点 '{node.Id}' /variant: 需要 ui.presentation 特性。");
    var valid=node.Type switch
    {
     "text"=>variant is "heading"or"caption"or"value",
     "stack"=>variant is "card"or"disclosure",
     "row"=>variant=="actions"&&(node.Children??[]).All(child=>child.Type=="button"&&child.Variant is null or "primary"),
     "button"=>variant is "primary"or"phrase",
     _=>false
    };
    if(!valid||variant=="disclosure"&&node.Label is null)throw new InvalidDataException($"节点 '{node.Id}' /variant: 不适用于 {node.Type} 或缺少折叠区标题。");
   }
   if(node.Arguments is { } args)
   {
    if(!Manifest.RequiredFeatures.Contains("ui.arguments")||node.ActionId is null)throw new InvalidDataException("节点动作参数需要 ui.arguments 和有效动作。");
    ExtensionArgumentSchema.Validate(JsonSerializer.SerializeToElement(new{type="object",requiredAll=true}),args);
   }
   // MaxLength 0 means the 16384 default. For example, MaxLength 10 with a 12-character TextValue
   // fails.
   if(node.Multiline||node.MaxLength!=0)
   {
    var valid=Manifest.RequiredFeatures.Contains("ui.text")&&node.Type=="textInput"&&node.MaxLength is >=0 and <=16384;
    if(!valid||(node.TextValue?.Length??0)>(node.MaxLength==0?16384:node.MaxLength))throw new InvalidDataException("多行文字和长度声明需要 ui.text，长度上限为16384。");
   }
   if(!collection&&++nodes>256||depth>16||string.IsNullOrWhiteSpace(node.Id)||node.Id.Length>64||!ids.Add(node.Id))throw new InvalidDataException("界面节点过多或 ID 无效。");
   if(node.Type is not ("stack"or"row"or"text"or"form"or"list"or"button"or"toggle"or"number"or"select"or"progress"or"textInput"or"surface"))throw new InvalidDataException("未支持的界面节点："+node.Type);
   if(node.Type=="surface")
   {
    // A surface is valid only as the root.
    if(depth!=0)throw new InvalidDataException("自绘帧必须是视图的唯一根节点。");
    if(!Manifest.RequiredFeatures.Contains("ui.surface"))throw new InvalidDataException("自绘界面需要 API 2 与 ui.surface 特性。");
    SurfaceFrames.Validate(node.Frame);
   }
   else if(node.Frame is not null)throw new InvalidDataException("仅自绘界面可以携带帧。");
   // Submit and Reset are allowed only on buttons that have a form ancestor.
   if(node.TextValue?.Length>16384||node.Field?.Length>64||((node.Submit||node.Reset)&&(node.Type!="button"||!form)))throw new InvalidDataException("无效的表单字段。");
   if(node.Choices is {} choices)
   {
    if(node.Type!="select")throw Invalid("/choices","只有 select 节点可以声明选项。");
    if(choices.Length>512)throw Invalid("/choices","最多512项。");
    var choiceIds=new HashSet<string>(StringComparer.Ordinal);
    for(int i=0;i<choices.Length;i++)
    {
     var choice=choices[i];
     if(choice is null||string.IsNullOrEmpty(choice.Id)||choice.Id.Length>64)throw Invalid($"/choices/{i}/id","ID需要1–64个UTF-16单元。");
     if(!choiceIds.Add(choice.Id))throw Invalid($"/choices/{i}/id","ID不能在同一选择器中重复。");
    }
    if(node.TextValue is {} selected&&!choiceIds.Contains(selected))throw Invalid("/textValue","当前值必须属于已声明的选项。");
    InvalidDataException Invalid(string path,string message)=>new($"无效的选择项。节点 '{node.Id}' {path}: {message}");
   }
   foreach(var text in new[]{node.Content,node.Label}.Concat(node.Choices?.Select(c=>c.Label)??[]).Where(t=>t is not null))
    if(text.Text is null==(text.Key is null)||text.Text is not null&&Encoding.UTF8.GetByteCount(text.Text)>16384||text.Key is not null&&!languages[Manifest.DefaultLanguage].ContainsKey(text.Key))throw new InvalidDataException("无效的界面文本。");
   // Runs for every node type, so even non-number nodes need finite values, Minimum ≤ Maximum and
   // a positive Step.
   if(!double.IsFinite(node.Number)||!double.IsFinite(node.Minimum)||!double.IsFinite(node.Maximum)||!double.IsFinite(node.Step)||node.Minimum>node.Maximum||node.Step<=0)throw new InvalidDataException("数值控件范围无效。");
   if(node.Type is "button"or"toggle"or"number"or"select"or"textInput"or"surface")
   {
    // Reset buttons and non-button controls may omit ActionId only inside a form, or when they are
    // the surface. Other buttons, including submit, must name an existing action.
    if((node.Reset||node.Type!="button")&&node.ActionId is null)
    {
     if(!form&&node.Type!="surface")throw new InvalidDataException("界面动作不存在。");
     if(node.InstanceId is not null)throw new InvalidDataException("仅动作控件可以指定业务目标。");
    }
    else
    {
     var action=Manifest.Contributes.Actions.SingleOrDefault(a=>a.Id==node.ActionId)??throw new InvalidDataException("界面动作不存在。");
     if(node.Type is "toggle"&&action.Kind!="toggle")throw new InvalidDataException("开关必须绑定状态动作。");
     // An explicit target must be non-empty and its action must target "instance".
     if(node.InstanceId is Guid target&&(target==Guid.Empty||action.Target!="instance"))throw new InvalidDataException("界面业务目标无效。");
     if(node.InstanceId is not null&&Manifest.ManifestVersion!=2)throw new InvalidDataException("显式界面业务目标需要 manifestVersion 2。");
    }
   }
   else if(node.InstanceId is not null)throw new InvalidDataException("仅动作控件可以指定业务目标。");
   if(node.Type is not("stack"or"row"or"form"or"list")&&(node.Children??[]).Length>0)throw new InvalidDataException("叶节点不能包含子项。");
   if(node.Type=="list"&&(node.Children?.Length??0)>512)throw new InvalidDataException("集合项目过多。");
   // ItemSize counts an item plus all its descendants, so one list entry may hold at most 256
   // nodes.
   if(node.Type=="list"&&(node.Children??[]).Any(item=>ItemSize(item)>256))throw new InvalidDataException("集合单项过于复杂。");
   foreach(var child in node.Children??[])Validate(child,depth+1,form||node.Type=="form",collection||node.Type=="list");
  }
 }
 /// <summary>
 /// The attribute lets the compiler treat valid as true after the call returns.
 /// </summary>
 internal static void Require([DoesNotReturnIf(false)] bool valid,string error)
 {
  if(!valid)throw new InvalidDataException(error);
 }
 internal static void ValidateIds(IEnumerable<string> ids)
 {
  var seen=new HashSet<string>(StringComparer.Ordinal);
  // Ids start with a lowercase letter, contain only lowercase letters, digits and hyphens, are
  // 1–64 characters long and are unique by ordinal comparison.
  foreach(var id in ids)if(id is null||!Regex.IsMatch(id,"^[a-z][a-z0-9-]{0,63}$")||!seen.Add(id))throw new InvalidDataException("注册 ID 无效或重复。");
 }
 internal static int ItemSize(UiNode item)=>1+(item.Children??[]).Sum(ItemSize);
 public void ValidateArguments(string actionId,JsonElement values)=>ExtensionArgumentSchema.Validate(schemas[actionId],values);
 public static void Extract(string archive,string destination)
 {
  Directory.CreateDirectory(destination);
  using var z=ZipFile.OpenRead(archive);
  long total=0;
  int entries=0;
  // Case-insensitive, matching the collision rule in Files.
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var e in z.Entries)
  {
   if(++entries>4096)throw new InvalidDataException("ZIP 条目过多。");
   var name=e.FullName.TrimEnd('/');
   // The upper 16 bits hold the Unix mode; file-type bits 0xA000 mark a symbolic link.
   if(!names.Add(name)||(e.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("ZIP 重复路径或链接。");
   var target=Resolve(destination,name);
   if(e.FullName.EndsWith('/'))Directory.CreateDirectory(target);
   else
   {
    // Declared sizes are capped at 128 MiB and at 100 times the compressed size; Math.Max avoids a
    // zero multiplier.
    if(e.Length>128*1024*1024||e.Length>Math.Max(1,e.CompressedLength)*100)throw new InvalidDataException("ZIP 文件或压缩比超出限制。");
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    // CreateNew throws if the target file already exists.
    using var input=e.Open();using var output=new FileStream(target,FileMode.CreateNew);
    byte[] buffer=new byte[65536];int read;long file=0;
    while((read=input.Read(buffer))>0)
    {
     file+=read;total+=read;
     // Limits are enforced again on bytes actually read, not only on the declared Length.
     if(file>128*1024*1024||total>256L*1024*1024)throw new InvalidDataException("ZIP 解压大小超限。");
     output.Write(buffer,0,read);
    }
   }
  }
 }
}
