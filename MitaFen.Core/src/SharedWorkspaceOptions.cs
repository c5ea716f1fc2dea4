/*
 * Holds placement settings for the shared workspace, content windows and hand-attached panels,
 * plus the string keys that name window targets. The Valid methods range-check values after JSON
 * loading. HandPanelBinding checks its target key through WindowTarget before it asks
 * WindowSizePolicy for the scale limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

public sealed class SharedWorkspaceOptions {
    public double PlacementForward { get; set; } = 0.2;
    public FollowTarget Follow { get; set; }
    public double PlacementX { get; set; }
    public double PlacementY { get; set; }
    public double? PlacementXRatio { get; set; }
    public double? PlacementYRatio { get; set; }
    public double? PlacementForwardRatio { get; set; }
    public double PlacementTiltDegrees { get; set; }
    public bool PlacementLevel { get; set; }
    public bool DynamicPlacement { get; set; }
    public bool RememberPosition { get; set; }
    public double? PlacementDistanceRatio { get; set; }
    public int PlacementDistanceVersion { get; set; }
    /// <summary>
    /// Runs once: at version 0 the ratio is halved (it stays null if unset) and the version becomes
    /// 1, so later calls do nothing.
    /// </summary>
    public void NormalizePlacementDistance(){if(PlacementDistanceVersion!=0)return;PlacementDistanceRatio/=2;PlacementDistanceVersion=1;}
    public bool AdaptivePosition { get; set; } = true;
    public bool WorldLevelSnap { get; set; } = true;
    public Dictionary<FollowTarget,PlacementOffset> PlacementOffsets { get; set; } = new();
    /// <summary>
    /// Defaults to the name of FollowTarget.Head.
    /// </summary>
    public string PlacementLayoutSignature { get; set; } = FollowTarget.Head.ToString();
    public Dictionary<FollowTarget,BindingPlacement> BindingPositions { get; set; } = new();
    public Dictionary<FollowTarget,PlacementPose> CustomPositions { get; set; } = new();
    public double KeyboardTiltDegrees { get; set; } = 35;
    public double KeyboardOffset { get; set; }
    public bool KeyboardCenterWorkspace { get; set; }
    public Guid? KeyboardCenterWindowId { get; set; }
}

public sealed class ContentWindowPlacement {
    public PlacementPose Pose { get; set; } = new();
    public double Width { get; set; } = 0.6;
    public double Scale { get; set; } = 1;
    public bool Open { get; set; } = true;
    public bool FixedInWorld { get; set; } = true;
    public double Opacity { get; set; } = 1;
    public bool Pinned { get; set; }
    public bool DesktopTouchMode { get; set; }
    public bool AutoHide { get; set; }
    /// <summary>
    /// Requires a valid pose, a width of 0.08 to 4, a scale of 0.45 to 2 and an opacity of 0.1 to
    /// 1, each finite.
    /// </summary>
    public bool Valid()=>Pose!=null&&Pose.Valid()&&double.IsFinite(Width)&&Width>=0.08&&Width<=4&&double.IsFinite(Scale)&&Scale>=0.45&&Scale<=2&&double.IsFinite(Opacity)&&Opacity>=0.1&&Opacity<=1;
}

public sealed class HandPanelBinding:IJsonOnDeserialized {
    /// <summary>
    /// Collects JSON properties that match no member, so they are written back on serialization.
    /// </summary>
    [JsonExtensionData] public Dictionary<string,JsonElement>? AdditionalData { get; set; }
    public string Target { get; set; }=WindowTarget.Workspace;
    public Dictionary<FollowTarget,PlacementPose> Mounts { get; set; }=new();
    public Dictionary<FollowTarget,int> MountBasisVersions { get; set; }=new();
    public double Width { get; set; } = 0.3;
    public double PixelsPerMeter { get; set; }
    public double Opacity { get; set; } = 1;
    public bool RevealInView { get; set; } = true;
    public bool AlwaysVisible { get; set; }
    public bool AutoHide { get; set; }
    public bool Collapsed { get; set; }
    public double Scale { get; set; } = 1;
    /// <summary>
    /// This is a float literal widened to double. Valid uses the same literal as its lower bound,
    /// so the default passes.
    /// </summary>
    public double WristGap { get; set; } = 0.012f;
    public WidgetLayoutSize? BodySize { get; set; }
    public bool Pinned { get; set; }
    public bool DesktopTouchMode { get; set; }
    public WidgetLayoutSize? ReturnBodySize { get; set; }
    /// <summary>
    /// A null size is allowed; otherwise the width must be 160 to 2048 and the height 160 to 1600.
    /// </summary>
    private static bool Size(WidgetLayoutSize? value)=>value==null||value.Width is>=160 and<=2048&&value.Height is>=160 and<=1600;
    /// <summary>
    /// Mounts and basis versions hold at most two entries each, never Head, and versions are 1 or
    /// 2. Target is checked first, so MaxScaleFor only ever sees a valid key.
    /// </summary>
    public bool Valid()=>WindowTarget.Valid(Target)&&Mounts!=null&&Mounts.Count<=2&&MountBasisVersions!=null&&MountBasisVersions.Count<=2&&MountBasisVersions.All(v=>v.Key!=FollowTarget.Head&&Enum.IsDefined(v.Key)&&v.Value is>=1 and<=2)&&double.IsFinite(PixelsPerMeter)&&PixelsPerMeter is>=0 and<=100000&&double.IsFinite(WristGap)&&WristGap is>=0.012f and<=0.5&&Mounts.All(v=>v.Key!=FollowTarget.Head&&Enum.IsDefined(v.Key)&&v.Value!=null&&v.Value.Valid())&&double.IsFinite(Width)&&Width is>=0.001 and<=4&&double.IsFinite(Scale)&&Scale>=0.45&&Scale<=WindowSizePolicy.MaxScaleFor(Target)&&double.IsFinite(Opacity)&&Opacity is>=0.1 and<=1&&Size(BodySize)&&Size(ReturnBodySize);
    /// <summary>
    /// System.Text.Json calls this after it fills the properties, so any sizes stored for the
    /// workspace are dropped on load.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() {
        // The workspace panel keeps no body sizes.
        if(Target==WindowTarget.Workspace) { BodySize=null; ReturnBodySize=null; }
    }
}

public static class WindowTarget {
    public const string Workspace="workspace";
    public static string Content(Guid id)=>"content:"+id;
    public static string Widget(Guid id)=>"widget:"+id;
    /// <summary>
    /// Compares the prefix ordinally and parses the rest as a Guid, so a key made by Content(id)
    /// yields id back. On failure, id is default.
    /// </summary>
    public static bool TryId(string? key,string prefix,out Guid id){id=default;return key!=null&&key.StartsWith(prefix,StringComparison.Ordinal)&&Guid.TryParse(key[prefix.Length..],out id);}
    /// <summary>
    /// Accepts five fixed names, or a content or widget prefix followed by a valid Guid.
    /// </summary>
    public static bool Valid(string? key)=>key is Workspace or "overlay" or "binding-panel" or "virtual-keyboard" or "element-library"||TryId(key,"content:",out _)||TryId(key,"widget:",out _);
}
