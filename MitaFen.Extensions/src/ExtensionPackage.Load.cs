using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MitaFen.ExtensionContracts;
namespace MitaFen.Extensions;
public sealed partial class ExtensionPackage
{
 /// <summary>
 /// Loads an unpacked package folder: manifest.json at its root, and the language files, action
 /// schemas, initial views and icons the manifest names by '/'-separated relative paths. An archive
 /// is unpacked with Extract first. Any invalid part throws InvalidDataException.
 /// </summary>
 public static ExtensionPackage Load(string path)
 {
  // The full path fixes the root that Resolve and every later file read work from.
  var root=Path.GetFullPath(path);
  Require(Directory.Exists(root),"扩展包目录不存在。");
  var files=Files(root);
  Require(files.Contains("manifest.json"),"扩展包缺少 manifest.json。");
  // The hash covers each relative path and the SHA-256 of its bytes in ordinal order, so the same
  // content gives the same hash in any folder, whether copied or unpacked.
  using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  foreach(var file in files)
  {
   // A zero byte ends each path, so the path bytes and the 32-byte digest cannot run together.
   hash.AppendData(Encoding.UTF8.GetBytes(file));hash.AppendData(new byte[1]);
   using var stream=File.OpenRead(Resolve(root,file));hash.AppendData(SHA256.HashData(stream));
  }
  var manifest=ReadJson<ExtensionManifest>(root,"manifest.json");
  var package=new ExtensionPackage(root,Convert.ToHexString(hash.GetHashAndReset()),manifest);
  package.ReadContents(files);
  return package;
 }
 void ReadContents(string[] files)
 {
  var m=Manifest;var c=m.Contributes;
  // Deserialization leaves absent members null, so every required section is checked before it is
  // used.
  Require(m.Id is not null&&m.Version is not null&&m.NameKey is not null&&m.Author is not null&&m.DefaultLanguage is not null&&m.Languages is not null&&m.Api is not null&&m.Runtime is not null&&c is not null&&m.Capabilities is not null&&m.RequiredFeatures is not null,"清单缺少必需字段。");
  Require(c.Widgets is not null&&c.WristPages is not null&&c.Actions is not null&&m.Capabilities.Required is not null&&m.Capabilities.Optional is not null,"清单缺少必需字段。");
  Require(m.ManifestVersion is 1 or 2,"不支持的清单版本。");
  ValidateIds([m.Id]);
  Require(!string.IsNullOrWhiteSpace(m.Version)&&m.DataVersion>=1,"版本或数据版本无效。");
  // Negotiate throws for an unsupported API range or required feature.
  _=ApiVersion;
  string[] capabilities=[.. m.Capabilities.Required,.. m.Capabilities.Optional];
  // Required and optional capabilities are checked together, so an id listed in both lists counts
  // as a duplicate.
  Require(capabilities.All(HostCapabilities.Contains)&&capabilities.Distinct().Count()==capabilities.Length,"未知或重复的能力声明。");
  Require(m.Languages.ContainsKey(m.DefaultLanguage),"缺少默认语言。");
  foreach(var (language,file) in m.Languages)
  {
   var texts=ReadJson<Dictionary<string,string>>(Root,file);
   // A language file that maps any key to JSON null is rejected.
   Require(texts.Values.All(t=>t is not null)&&languages.TryAdd(language,texts),"语言文件无效或重复。");
  }
  var runtime=m.Runtime;
  Require(runtime.Kind is "none" or "managed","未知运行时。");
  if(runtime.Kind=="managed")Require(!string.IsNullOrWhiteSpace(runtime.EntryType)&&runtime.EntryAssembly is not null&&files.Contains(runtime.EntryAssembly),"托管入口程序集不存在。");
  // A backend also needs "runtime.backend" among the required features and a timeout above zero.
  if(runtime.Backend is {} backend)Require(m.RequiredFeatures.Contains("runtime.backend")&&files.Contains(backend.Executable)&&backend.Arguments is not null&&backend.Protocol=="json-framed-v1"&&backend.TimeoutMs>0,"后台进程声明无效。");
  ValidateIds(c.Widgets.Select(w=>w.Id));ValidateIds(c.WristPages.Select(w=>w.Id));ValidateIds(c.Actions.Select(a=>a.Id));
  ValidateIds(InstanceTypes.Select(t=>t.Id));ValidateIds(ManagementPages.Select(p=>p.Id));ValidateIds((c.Providers??[]).Select(p=>p.Id));
  // Declared features and the ones implied by contributions share one id space.
  ValidateIds(Features.Select(f=>f.Id));
  var declared=(c.Features??[]).Select(f=>f.Id).ToHashSet();
  // A null feature id means the contribution is not tied to a feature, and it passes the check
  // below.
  string?[] featureIds=[.. c.Widgets.Select(w=>w.FeatureId),.. c.WristPages.Select(w=>w.FeatureId),.. c.Actions.Select(a=>a.FeatureId),.. (c.Providers??[]).Select(p=>p.FeatureId),.. (c.InstanceTypes??[]).Select(t=>t.FeatureId)];
  Require(featureIds.All(f=>f is null||declared.Contains(f)),"贡献引用了未声明的功能。");
  var types=InstanceTypes.Select(t=>t.Id).ToHashSet();
  string?[] typeIds=[.. c.Widgets.Select(w=>w.InstanceTypeId),.. c.Actions.Select(a=>a.InstanceTypeId),.. ManagementPages.Select(p=>p.InstanceTypeId)];
  Require(typeIds.All(t=>t is null||types.Contains(t)),"贡献引用了未声明的实例类型。");
  foreach(var w in c.Widgets)
  {
   // Only "fixed" requires a Size. A Size given with any other sizing is still checked.
   Require(w.Sizing is "layout" or "shared" or "dynamic" or "fixed"&&(w.Sizing!="fixed"||w.Size is not null),"小组件尺寸策略无效。");
   // For example, MinWidth 100 ≤ Width 200 ≤ MaxWidth 300 passes.
   if(w.Size is {} s)Require(s.MinWidth>0&&s.MinHeight>0&&s.MinWidth<=s.Width&&s.Width<=s.MaxWidth&&s.MinHeight<=s.Height&&s.Height<=s.MaxHeight,"小组件尺寸无效。");
  }
  // The ratio must be in (0, 1]: 0 is rejected and 1 is accepted.
  foreach(var w in c.WristPages)Require(w.DetailHeightRatio is null or (>0 and <=1),"腕部页面比例无效。");
  foreach(var a in c.Actions)
  {
   Require(a.Kind is "command" or "toggle"&&a.Handler is "extension" or "host.openWidget"&&a.ParameterSchema is not null,"动作声明无效。");
   JsonElement schema;
   // The root is cloned so it outlives the disposed document. Nesting deeper than 64 levels is a
   // parse error.
   try{using var document=JsonDocument.Parse(a.ParameterSchema,new JsonDocumentOptions{MaxDepth=64});schema=document.RootElement.Clone();}
   catch(JsonException e){throw new InvalidDataException($"动作 '{a.Id}' 的参数架构不是 JSON：{e.Message}");}
   ExtensionArgumentSchema.ValidateDefinition(schema);
   schemas[a.Id]=schema;
  }
  foreach(var p in c.Providers??[])HostProviderSlots.Validate(p);
  foreach(var t in c.Toolbars??[])ToolbarComposition.Validate(t);
  // Views come last: ValidateView looks up text keys in the default language and declared actions.
  foreach(var view in c.Widgets.Select(w=>w.InitialView).Concat(c.WristPages.SelectMany(w=>new[]{w.InitialView,w.SummaryView})).Concat(ManagementPages.Select(p=>p.InitialView)).OfType<string>().Distinct())
  {
   var document=ReadJson<ViewDocument>(Root,view);
   ValidateView(document);
   initialViews[view]=document;
  }
  // OfType drops a null manifest icon as well as contributions that have no icon.
  foreach(var icon in new[]{m.Icon}.Concat(c.Widgets.Select(w=>w.Icon)).Concat(c.WristPages.Select(w=>w.Icon)).Concat(c.Actions.Select(a=>a.Icon)).OfType<string>().Distinct())
  {
   Require(files.Contains(icon),"图标文件不存在："+icon);
   icons[icon]=File.ReadAllBytes(Resolve(Root,icon));
  }
  foreach(var file in new[]{m.Preview,m.LicenseFile}.OfType<string>())Require(files.Contains(file),"清单引用的文件不存在："+file);
 }
 static T ReadJson<T>(string root,string relative)
 {
  // A file holding a literal JSON null deserializes to null and is reported as empty.
  try{return JsonSerializer.Deserialize<T>(File.ReadAllBytes(Resolve(root,relative)),ExtensionJson.Options)??throw new InvalidDataException(relative+" 为空。");}
  catch(JsonException e){throw new InvalidDataException($"{relative}: {e.Message}",e);}
  catch(IOException e) when (e is FileNotFoundException or DirectoryNotFoundException){throw new InvalidDataException("扩展包缺少文件："+relative);}
 }
}
