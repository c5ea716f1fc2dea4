/*
 * Runs a compute shader on the D3D11 device of a GraphicsDevice to turn a captured float16 or
 * 8-bit texture into an 8-bit RGBA texture, optionally downscaled, tone mapped, contrast-enhanced,
 * sharpened and mixed with noise. Shader bytecode for the two entry points is compiled through
 * d3dcompiler and cached in lazy static fields. Each instance creates its shaders, constant buffer
 * and textures on demand and keeps them between calls, recreating textures only when sizes or
 * formats change. Process uploads eight option floats, optionally runs Resize into an intermediate
 * texture, then runs Main into the shared output and flushes; Dispose frees what the instance
 * created.
 */
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Direct3D11;
using System.Runtime.InteropServices;
using System.Text;
using App.Controls;

namespace App;

/// <summary>Creates the HDR-to-SDR D3D11 tone mapper used by the overlay.</summary>
internal sealed class HdrToneMapper : IDisposable
{
    /// <summary>
    /// Options matches, in order, the eight floats Process writes. linearInput is 1 for float16
    /// input, whose values are divided by whiteScale; at 0 the values are treated as sRGB and
    /// decoded. The shoulder scales the whole color so its peak above 0.75 approaches 1 while hue
    /// is kept: a peak of 1.25 gives d=0.5 and a new peak of 0.75+0.25*0.5/0.75, about 0.917.
    /// </summary>
    internal const string ShaderSource = """
    Texture2D<float4> Input : register(t0);
    RWTexture2D<float4> Output : register(u0);
    cbuffer Options : register(b0) { float brightness; float whiteScale; float linearInput; float toneMap; float enhancement; float sharpness; float noiseAmount; float noisePhase; };
    float3 Decode(float3 x) { return float3(x.r<=.04045?x.r/12.92:pow((x.r+.055)/1.055,2.4),x.g<=.04045?x.g/12.92:pow((x.g+.055)/1.055,2.4),x.b<=.04045?x.b/12.92:pow((x.b+.055)/1.055,2.4)); }
    float3 Encode(float3 x) { return float3(x.r<=.0031308?12.92*x.r:1.055*pow(x.r,1/2.4)-.055,x.g<=.0031308?12.92*x.g:1.055*pow(x.g,1/2.4)-.055,x.b<=.0031308?12.92*x.b:1.055*pow(x.b,1/2.4)-.055); }
    float3 DisplayColor(float3 value) {
        if(linearInput==0 && brightness==1 && toneMap==0)return saturate(value);
        float3 c=max(linearInput>0?value/whiteScale:Decode(saturate(value)),0)*brightness;
        float peak=max(c.r,max(c.g,c.b));
        if(toneMap>0 && peak>.75) { float d=peak-.75; c*=(.75+.25*d/(d+.25))/peak; }
        return saturate(Encode(c));
    }
    float4 ReadPixel(int2 pixel,uint2 outputSize) {
        uint iw,ih;Input.GetDimensions(iw,ih);
        pixel=clamp(pixel,int2(0,0),int2(outputSize)-1);
        if(iw==outputSize.x&&ih==outputSize.y)return Input.Load(int3(pixel,0));
        float2 scale=float2(iw,ih)/float2(outputSize);
        float2 begin=float2(pixel)*scale,end=begin+scale;
        float4 sum=0;float weights=0;
        // Area integration prevents thin desktop text and lines disappearing at
        // fractional scales. SDR filtering is in linear light; native is exact.
        [loop] for(int y=(int)floor(begin.y);y<(int)ceil(end.y);y++)
        [loop] for(int x=(int)floor(begin.x);x<(int)ceil(end.x);x++) {
            float weight=max(0,min(end.x,x+1)-max(begin.x,x))*max(0,min(end.y,y+1)-max(begin.y,y));
            float4 value=Input.Load(int3(clamp(int2(x,y),int2(0,0),int2(iw-1,ih-1)),0));
            if(linearInput==0)value.rgb=Decode(saturate(value.rgb));
            sum+=value*weight;weights+=weight;
        }
        sum/=max(weights,.00001);
        if(linearInput==0)sum.rgb=Encode(max(sum.rgb,0));
        return sum;
    }
    [numthreads(8,8,1)] void Resize(uint3 id:SV_DispatchThreadID) {
        uint w,h;Output.GetDimensions(w,h);if(id.x>=w||id.y>=h)return;
        Output[id.xy]=ReadPixel(int2(id.xy),uint2(w,h));
    }
    [numthreads(8,8,1)] void Main(uint3 id:SV_DispatchThreadID) {
        uint w,h; Output.GetDimensions(w,h); if(id.x>=w||id.y>=h)return;
        uint iw,ih; Input.GetDimensions(iw,ih);
        int2 sourcePixel=min(int2((float2(id.xy)+.5)*float2(iw,ih)/float2(w,h)),int2(iw-1,ih-1));
        float4 sample=ReadPixel(int2(id.xy),uint2(w,h));
        float3 color=linearInput>0?sample.rgb/whiteScale:Decode(saturate(sample.rgb));
        color=max(color,0);
        if(toneMap>0 && enhancement>0 && linearInput>0) {
            float luma=dot(color,float3(.2126,.7152,.0722));
            float center=log2(max(luma,.0001));
            float total=0,weights=0;
            int radius=max(1,(int)min(w,h)/180);
            // A bilateral neighbourhood reduces enhancement across text and high-contrast edges.
            // No frame-wide auto exposure or temporal history: moving windows cannot leave trails.
            [unroll] for(int y=-1;y<=1;y++) [unroll] for(int x=-1;x<=1;x++) {
                int2 p=clamp(int2(id.xy)+int2(x,y)*radius,int2(0,0),int2(w-1,h-1));
                float3 neighbour=max(ReadPixel(p,uint2(w,h)).rgb/whiteScale,0);
                float logL=log2(max(dot(neighbour,float3(.2126,.7152,.0722)),.0001));
                float diff=logL-center;
                float weight=exp2(-2*diff*diff-.75*(x*x+y*y));
                total+=logL*weight; weights+=weight;
            }
            float base=total/max(weights,.0001);
            float detail=clamp(center-base,-.6,.6);
            float shadows=clamp(-base-1,-.5,1)*.16*(1-smoothstep(.5,1,luma));
            color*=exp2(enhancement*(.4*detail+shadows));
        }
        color*=brightness;
        float peak=max(color.r,max(color.g,color.b));
        // Continuous shoulder with unit slope at the knee; preserve dark/mid tones and hue.
        if(toneMap>0 && peak>.75) { float d=peak-.75; color*=(.75+.25*d/(d+.25))/peak; }
        float3 result=saturate(Encode(color));
        if(sharpness>0) {
            float3 center=DisplayColor(sample.rgb);
            float3 sum=0,low=center,high=center;
            int2 offsets[4]={int2(-1,0),int2(1,0),int2(0,-1),int2(0,1)};
            [unroll] for(int i=0;i<4;i++) {
                int2 p=clamp(int2(id.xy)+offsets[i],int2(0,0),int2(w-1,h-1));
                float3 c=DisplayColor(ReadPixel(p,uint2(w,h)).rgb);
                sum+=c;low=min(low,c);high=max(high,c);
            }
            // Bound added detail to avoid ringing on text and suppress tiny noise variations.
            float3 detail=center-sum*.25;
            float contrast=max(high.r-low.r,max(high.g-low.g,high.b-low.b));
            float weight=smoothstep(.01,.06,contrast);
            float3 delta=clamp(detail*sharpness*weight,-.06,.06);
            result=saturate(result+clamp(center+delta,low,high)-center);
        }
        float noise=frac(sin(dot(float2(id.xy),float2(12.9898,78.233))+noisePhase)*43758.5453)-.5;
        Output[id.xy]=float4(saturate(result+noise*noiseAmount),saturate(sample.a));
    }
    """;

    /// <summary>
    /// Compiled on first access and shared by all instances; Lazy caches a compile exception and
    /// rethrows it on every later access. Main's enhancement samples a 3x3 grid spaced min(w,h)/180
    /// pixels apart (at least 1), so a 1080-pixel-high output uses a spacing of 6.
    /// </summary>
    private static readonly Lazy<byte[]> compiledCode = new(() => CompileShader("Main"));
    /// <summary>
    /// Resize averages every source texel covered by an output pixel's footprint, weighted by
    /// overlap area, so a 2x downscale gives each of four texels a weight of 0.25.
    /// </summary>
    private static readonly Lazy<byte[]> compiledResizeCode = new(() => CompileShader("Resize"));
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetBufferPointerDelegate(nint instance);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint GetBufferSizeDelegate(nint instance);

    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    private static extern int D3DCompile(byte[] data, nuint size, string? name, nint defines, nint include,
        string entry, string target, uint flags1, uint flags2, out nint code, out nint errors);

    // ID3DBlob's COM vtable is ID3D10Blob: IUnknown(3), then GetBufferPointer(3), GetBufferSize(4).
    private static byte[] Blob(nint blob)
    {
        // Slot offsets are multiples of IntPtr.Size, so the same reads work in 32- and 64-bit
        // processes.
        nint vtable = Marshal.ReadIntPtr(blob);
        var pointer = Marshal.GetDelegateForFunctionPointer<GetBufferPointerDelegate>(Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size));
        var size = Marshal.GetDelegateForFunctionPointer<GetBufferSizeDelegate>(Marshal.ReadIntPtr(vtable, 4 * IntPtr.Size));
        // checked makes a blob larger than int.MaxValue bytes throw instead of wrapping to a
        // negative length.
        int length = checked((int)size(blob));
        byte[] data = new byte[length];
        Marshal.Copy(pointer(blob), data, 0, length);
        return data;
    }

    /// <summary>
    /// The device and context come from gpu, which Dispose leaves alone.
    /// </summary>
    private readonly GraphicsDevice gpu;
    private ID3D11ComputeShader? shader;
    private ID3D11ComputeShader? resizeShader;
    /// <summary>
    /// Intermediate for the Resize pass, with its read and write views; it matches the target size
    /// and the input's float16 or 8-bit format.
    /// </summary>
    private ID3D11Texture2D? resized;
    private ID3D11ShaderResourceView? resizedView;
    private ID3D11UnorderedAccessView? resizedTarget;
    private ID3D11Buffer? constants;
    /// <summary>
    /// Output texture and its write view are kept across calls and handed to callers, so they are
    /// replaced only when the target size changes.
    /// </summary>
    private ID3D11Texture2D? output;
    private ID3D11UnorderedAccessView? target;
    /// <summary>
    /// Read view of the last input, cached by that texture's native pointer; a different pointer
    /// forces a new view.
    /// </summary>
    private ID3D11ShaderResourceView? inputView;
    private nint inputPointer;

    internal HdrToneMapper(GraphicsDevice gpu) { this.gpu = gpu; }

    /// <summary>
    /// Only Main is warmed; Resize compiles on the first downscaled frame. A failure here is
    /// swallowed, but Lazy keeps the exception and Process rethrows it.
    /// </summary>
    internal static void Prewarm()
    {
        // Compiles the shader on a worker thread so first use does not wait for it.
        Task.Run(() => { try { _ = compiledCode.Value; } catch { } });
    }

    /// <summary>
    /// On failure the compiler's error blob becomes the exception message; both blobs are released
    /// whether or not compilation succeeds.
    /// </summary>
    private static byte[] CompileShader(string entry)
    {
        byte[] source = Encoding.UTF8.GetBytes(HdrToneMapper.ShaderSource);
        int hr = D3DCompile(source, (nuint)source.Length, null, 0, 0, entry,
            "cs_5_0", 1 << 15, 0, out nint code, out nint errors);
        try
        {
            if (hr < 0) throw new InvalidOperationException(errors != 0
                ? Encoding.UTF8.GetString(Blob(errors))
                : "D3D shader compile failed");
            return Blob(code);
        }
        finally
        {
            if (code != 0) Marshal.Release(code);
            if (errors != 0) Marshal.Release(errors);
        }
    }

    /// <summary>
    /// The Main shader and the 32-byte constant buffer are created together, so a non-null shader
    /// means both exist; compile errors surface here through the Lazy.
    /// </summary>
    private void EnsureCompiled()
    {
        if (shader is not null) return;
        shader = gpu.Device.CreateComputeShader(compiledCode.Value, null!);
        constants = gpu.Device.CreateBuffer(new BufferDescription(32, BindFlags.ConstantBuffer));
    }

    /// <summary>Returns a persistent SDR output texture. Do not dispose the returned texture.</summary>
    internal unsafe ID3D11Texture2D Process(ID3D11Texture2D input, float brightness, float whiteScale, bool hdr, int enhancement = 0, float sharpness = 0,
        int maximumDimension = 0, float noiseAmount = 0,
        float noisePhase = 0)
    {
        // Options are uploaded before either dispatch because both shaders read them, and Resize
        // is dispatched before Main on the same context, so Main reads the finished intermediate.
        EnsureCompiled();
        var source = input.Description;
        uint inputWidth = source.Width, inputHeight = source.Height;
        // Only the width is limited, so a tall, narrow input keeps its full height. For example,
        // 3840x2160 with a limit of 1920 gives a height of round(2160*1920/3840)=1080, and the
        // height never drops below 1.
        if (maximumDimension > 0 && source.Width > maximumDimension)
        {
            // Scale down to the maximum width, keeping the aspect ratio.
            source.Height = (uint)Math.Max(1, Math.Round(source.Height * (double)maximumDimension / source.Width));
            source.Width = (uint)maximumDimension;
        }
        // The old texture and view are disposed before new ones are made, so a texture returned by
        // an earlier call becomes invalid after a size change.
        if (output is null || output.Description.Width != source.Width || output.Description.Height != source.Height)
        {
            target?.Dispose(); output?.Dispose();
            output = null; target = null;
            output = gpu.Device.CreateTexture2D(new Texture2DDescription {
                Width = source.Width, Height = source.Height, MipLevels=1, ArraySize=1,
                Format=Format.R8G8B8A8_UNorm, SampleDescription=new SampleDescription(1,0), Usage=ResourceUsage.Default,
                BindFlags=BindFlags.ShaderResource|BindFlags.UnorderedAccess, MiscFlags=ResourceOptionFlags.Shared });
            target = gpu.Device.CreateUnorderedAccessView(output);
        }
        // enhancement 2 maps to 1, 1 maps to 0.5 and any other value to 0; toneMap is set from
        // hdr.
        Span<float> values = stackalloc float[8];
        values[0]=brightness; values[1]=whiteScale; values[2]=input.Description.Format==Format.R16G16B16A16_Float?1:0;
        values[3]=hdr?1:0; values[4]=enhancement==2?1:enhancement==1?.5f:0; values[5]=Math.Clamp(sharpness,0,1);
        values[6]=noiseAmount;
        values[7]=noisePhase;
        // With no box, UpdateSubresource copies the whole 32-byte buffer from the stack span,
        // which fixed pins for the call.
        fixed (float* p = values) gpu.Context.UpdateSubresource(constants!, 0, null, (nint)p, 0, 0);

        if (inputView is null || inputPointer != input.NativePointer)
        {
            inputView?.Dispose(); inputView = null;
            inputPointer = input.NativePointer;
            inputView = gpu.Device.CreateShaderResourceView(input);
        }
        try
        {
            gpu.Context.CSSetConstantBuffer(0, constants!);
            ID3D11ShaderResourceView sourceView = inputView!;
            // Resize runs only when the target size differs from the input; at native size Main
            // reads the input directly, and ReadPixel's equal-size path loads pixels exactly.
            if (source.Width != input.Description.Width || source.Height != input.Description.Height)
            {
                // Resample to the target size first so tone mapping works on area-averaged pixels.
                resizeShader ??= gpu.Device.CreateComputeShader(compiledResizeCode.Value, null!);
                // Float16 input keeps a float16 intermediate, so linear values above 1 survive the
                // resize; other formats are stored as 8-bit.
                if (resized is null || resized.Description.Width != source.Width ||
                    resized.Description.Height != source.Height ||
                    resized.Description.Format != (input.Description.Format==Format.R16G16B16A16_Float
                        ? Format.R16G16B16A16_Float : Format.R8G8B8A8_UNorm))
                {
                    resizedView?.Dispose(); resizedTarget?.Dispose(); resized?.Dispose();
                    resizedView = null; resizedTarget = null; resized = null;
                    resized = gpu.Device.CreateTexture2D(new Texture2DDescription {
                        Width=source.Width, Height=source.Height, MipLevels=1, ArraySize=1,
                        Format=input.Description.Format==Format.R16G16B16A16_Float
                            ? Format.R16G16B16A16_Float : Format.R8G8B8A8_UNorm,
                        SampleDescription=new SampleDescription(1,0), Usage=ResourceUsage.Default,
                        BindFlags=BindFlags.ShaderResource|BindFlags.UnorderedAccess });
                    resizedView = gpu.Device.CreateShaderResourceView(resized);
                    resizedTarget = gpu.Device.CreateUnorderedAccessView(resized);
                }
                gpu.Context.CSSetShader(resizeShader);
                gpu.Context.CSSetShaderResource(0, inputView!);
                gpu.Context.CSSetUnorderedAccessView(0, resizedTarget!);
                // Group counts round up: a height of 1080 gives (1080+7)/8=135 groups, and threads
                // past the edge return early in the shader.
                gpu.Context.Dispatch((source.Width + 7) / 8, (source.Height + 7) / 8, 1);
                // The intermediate must no longer be bound for writing before it is bound as
                // Main's input, because one resource cannot be bound for read and write at once.
                gpu.Context.CSSetShaderResource(0, null);
                gpu.Context.CSSetUnorderedAccessView(0, null);
                sourceView = resizedView!;
            }
            gpu.Context.CSSetShader(shader);
            gpu.Context.CSSetShaderResource(0, sourceView);
            gpu.Context.CSSetUnorderedAccessView(0, target!);
            gpu.Context.Dispatch((source.Width + 7) / 8, (source.Height + 7) / 8, 1);
        }
        finally
        {
            // Clearing the bindings in finally, even after a failed dispatch, leaves output free
            // for later use as an input or shared resource.
            gpu.Context.CSSetShaderResource(0, null);
            gpu.Context.CSSetUnorderedAccessView(0, null);
            gpu.Context.CSSetShader(null!);
        }
        // The shared output is read elsewhere; submit the queued compute work now.
        gpu.Context.Flush();
        // The same texture is overwritten by the next Process call, so its contents are valid only
        // until then.
        return output;
    }

    /// <summary>
    /// Frees only the objects this instance created; gpu and the input textures stay with their
    /// owners.
    /// </summary>
    public void Dispose()
    {
        resizedView?.Dispose(); resizedTarget?.Dispose(); resized?.Dispose();
        resizeShader?.Dispose(); inputView?.Dispose(); target?.Dispose(); output?.Dispose();
        constants?.Dispose(); shader?.Dispose();
    }
}
