/*
 * Renders every overlay surface into a PNG snapshot, placing each panel as a textured quad in a 3D
 * scene positioned relative to the first panel. Each panel's pose is taken into the first panel's
 * frame, its four corners are transformed, and its pixels become the quad's texture. The camera is
 * aimed at the vertical middle of all corners, and its position depends on wrap3D. The 3D render
 * is then drawn over a solid background with a caption and saved under screenDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	private static void SaveSceneImage(OverlaySurface[] panels, string screenDir, string assetsDir, bool wrap3D)
	{
		// Expressing every pose relative to panels[0] puts the first panel at the origin. panels
		// must be non-empty, or this index throws.
		Matrix4x4.Invert(CapturePanelState(panels[0]).Pose, out var invert);
		Viewport3D viewport3D = new Viewport3D
		{
			Width = 1100.0,
			Height = 1000.0
		};
		Model3DGroup model3DGroup = new Model3DGroup();
		model3DGroup.Children.Add(new AmbientLight(Colors.White));
		List<Vector3> list = new List<Vector3>();
		foreach (OverlaySurface dockPanel in panels)
		{
			DockPanelState targetState = CapturePanelState(dockPanel);
			Matrix4x4 pose = targetState.Pose * invert;
			// Corners run top-left, top-right, bottom-right, bottom-left around the panel centre.
			// Because System.Numerics uses row vectors, Pose * invert applies the panel pose first
			// and then the inverse of the first panel's pose.
			Vector3[] array = (from p in new Vector3[4]
				{
					new Vector3(-targetState.Width / 2f, targetState.Height / 2f, 0f),
					new Vector3(targetState.Width / 2f, targetState.Height / 2f, 0f),
					new Vector3(targetState.Width / 2f, -targetState.Height / 2f, 0f),
					new Vector3(-targetState.Width / 2f, -targetState.Height / 2f, 0f)
				}
				select Vector3.Transform(p, pose)).ToArray();
			list.AddRange(array);
			byte[] array2 = dockPanel.ReadOverlayPixels();
			// Swapping bytes 0 and 2 of each 4-byte pixel reorders it to match Bgra32. The buffer
			// must hold PixelWidth*PixelHeight*4 bytes to fit the stride passed below.
			for (int j = 0; j < array2.Length; j += 4)
			{
				byte b = array2[j];
				array2[j] = array2[j + 2];
				array2[j + 2] = b;
			}
			BitmapSource image = BitmapSource.Create(dockPanel.PixelWidth, dockPanel.PixelHeight, 96.0, 96.0, PixelFormats.Bgra32, null, array2, dockPanel.PixelWidth * 4);
			// Texture coordinates follow the corner order, so (0,0) maps the image's top-left to
			// the quad's top-left. The triangles 0,2,1 and 0,3,2 cover the quad.
			MeshGeometry3D geometry = new MeshGeometry3D
			{
				Positions = new Point3DCollection(array.Select((Vector3 p) => new Point3D(p.X, p.Y, p.Z))),
				TextureCoordinates = new PointCollection
				{
					new System.Windows.Point(0.0, 0.0),
					new System.Windows.Point(1.0, 0.0),
					new System.Windows.Point(1.0, 1.0),
					new System.Windows.Point(0.0, 1.0)
				},
				TriangleIndices = new Int32Collection { 0, 2, 1, 0, 3, 2 }
			};
			// Reusing the material as BackMaterial keeps a panel visible when it faces away from
			// the camera.
			DiffuseMaterial diffuseMaterial = new DiffuseMaterial(new ImageBrush(image));
			model3DGroup.Children.Add(new GeometryModel3D(geometry, diffuseMaterial)
			{
				BackMaterial = diffuseMaterial
			});
		}
		// This is the vertical midpoint of all corners. For example, Y values spanning -0.5 to 1.5
		// give 0.5.
		float num2 = (list.Max((Vector3 p) => p.Y) + list.Min((Vector3 p) => p.Y)) / 2f;
		// The look direction is target minus position with target (0, num2, 0). For wrap3D it is
		// (-0.95, -0.2, -1.3).
		Point3D position = (wrap3D ? new Point3D(0.95, num2 + 0.2, 1.3) : new Point3D(0.0, num2, 1.5));
		viewport3D.Camera = new PerspectiveCamera(position, new Vector3D(-position.X, (double)num2 - position.Y, 0.0 - position.Z), new Vector3D(0.0, 1.0, 0.0), 42.0);
		viewport3D.Children.Add(new ModelVisual3D
		{
			Content = model3DGroup
		});
		// The viewport is not in any visual tree, so it must be measured and arranged by hand
		// before RenderTargetBitmap can draw it at full size.
		viewport3D.Measure(new System.Windows.Size(1100.0, 1000.0));
		viewport3D.Arrange(new System.Windows.Rect(0.0, 0.0, 1100.0, 1000.0));
		viewport3D.UpdateLayout();
		RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(1100, 1000, 96.0, 96.0, PixelFormats.Pbgra32);
		renderTargetBitmap.Render(viewport3D);
		DrawingVisual drawingVisual = new DrawingVisual();
		using (DrawingContext drawingContext = drawingVisual.RenderOpen())
		{
			// The background goes down first because the 3D render is transparent wherever no
			// panel covers it.
			drawingContext.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 61, 70)), null, new System.Windows.Rect(0.0, 0.0, 1100.0, 1000.0));
			drawingContext.DrawImage(renderTargetBitmap, new System.Windows.Rect(0.0, 0.0, 1100.0, 1000.0));
			FormattedText formattedText = new FormattedText($"{Localization.UiStrings.VRDH_OVERLAY_BOUNDS_DISPLAY_NAME()}{(wrap3D ? Localization.UiStrings.VRDH_OVERLAY_BOUNDS_WRAPPED_LABEL() : Localization.UiStrings.VRDH_OVERLAY_BOUNDS_NOT_WRAPPED_LABEL())}{Localization.UiStrings.VRDH_OVERLAY_BOUNDS_THIRTY_FIVE_DEGREES_LABEL()}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(Localization.UiStrings.VRDH_FONT_FAMILY_ARIAL()), 20.0, System.Windows.Media.Brushes.White, 1.0);
			drawingContext.DrawText(formattedText, new System.Windows.Point(24.0, 24.0));
		}
		RenderTargetBitmap renderTargetBitmap2 = new RenderTargetBitmap(1100, 1000, 96.0, 96.0, PixelFormats.Pbgra32);
		renderTargetBitmap2.Render(drawingVisual);
		PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
		pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap2));
		// The file name is assetsDir plus a suffix, placed inside screenDir. File.Create
		// overwrites any existing file.
		using (FileStream fileStream = File.Create(System.IO.Path.Combine(screenDir, assetsDir + Localization.UiStrings.VRDH_TEST_PNG_FILE_SUFFIX())))
		{
			pngBitmapEncoder.Save(fileStream);
		}
	}
}
