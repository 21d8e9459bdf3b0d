/*
 * Renders the shared face-capture page on Android as a full-screen live camera preview, overlaid
 * with a countdown label, an instruction label, an eye-guide image and a hidden spinner.
 * Registering as the TextureView's surface listener starts everything: once the surface is
 * available the camera opens, a preview size is chosen and StartCamera runs TakePhotos. TakePhotos
 * copies preview frames at configured intervals, encodes each as a JPEG plus a thumbnail, and
 * hands the list to the page through SetPhotoResult. Timings, shot count, sizes and quality all
 * come from the login user's configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Models;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Size = Android.Hardware.Camera.Size;
using SurfaceTexture = Android.Graphics.SurfaceTexture;
using ImageView = Android.Widget.ImageView;
using Color = Android.Graphics.Color;
using RelativeLayout = Android.Widget.RelativeLayout;
using ProgressBar = Android.Widget.ProgressBar;
using TextAlignment = Android.Views.TextAlignment;
using View = Android.Views.View;
using norraRix.Personas.Renderers;
using norraRix.Personas.Helpers;
using System.Linq;

[assembly: ExportRenderer(typeof(MyReconocedor), typeof(norraRix.Personas.Droid.Renderers.MyReconocedor_Android))]
namespace norraRix.Personas.Droid.Renderers
{
	/// <summary>
	/// Implements Android Camera API.
	/// </summary>
	public class MyReconocedor_Android : PageRenderer, TextureView.ISurfaceTextureListener
	{
		/// <summary>
		/// Holds every overlay in stacking order, and OnLayout sizes it to the renderer's bounds.
		/// </summary>
		private RelativeLayout mainLayout;
		private TextView tt_labeled;
		private TextView tt_labeled_big;
		private ProgressBar mnSpinner;
		/// <summary>
		/// Both the preview surface and the frame source, since TakePhotos reads its Bitmap for
		/// each shot.
		/// </summary>
		private TextureView liveView;
		/// <summary>
		/// Set when the surface becomes available and set back to null once StopCamera releases it.
		/// </summary>
		private Android.Hardware.Camera camera;
		private DisplayMetrics metrics;
		/// <summary>
		/// Display size in pixels, used only for the spinner's padding; unlike the View's own
		/// Height and Width, which TakePhotos uses.
		/// </summary>
		private int height, width;
		private readonly norraRix.Personas.Models.User loginUser;

		#region Constructors

		public MyReconocedor_Android(Context context) : base(context)
		{
			// Read once, so configuration changes made while the page is open do not reach this
			// renderer.
			loginUser = PreferencesHelper.GetLoginUser();
		}
		#endregion
		private Android.App.Activity activity => Context as Android.App.Activity;
		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Page> e)
		{
			base.OnElementChanged(e);
			
			SetupUserInterface();
			SetupEventHandlers();
		}
		/// <summary>
		/// Children are added in z-order, so the camera preview sits at the bottom and the spinner,
		/// added last, covers everything once shown.
		/// </summary>
		void SetupUserInterface()
		{
			metrics = Resources.DisplayMetrics;
			this.height = metrics.HeightPixels;
			this.width = metrics.WidthPixels;
			var pr = ((MyReconocedor)Element).photoResultExpectedExpression;
			mainLayout = new RelativeLayout(Context);
			var mainLayout_lp = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
			mainLayout.LayoutParameters = mainLayout_lp;
			liveView = new TextureView(Context);
			var liveView_lp = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
			liveView.LayoutParameters = liveView_lp;
			liveView.Rotation = 0;

			mainLayout.AddView(liveView);

			tt_labeled_big = new TextView(Context);
			var tt_lp_big = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
			tt_labeled_big.LayoutParameters = tt_lp_big;
			// The translucent black fill darkens the whole preview behind the countdown digits.
			tt_labeled_big.SetBackgroundColor(Color.ParseColor("#5A000000"));
			tt_labeled_big.BackgroundTintMode = PorterDuff.Mode.Lighten;
			tt_labeled_big.SetTextColor(Color.ParseColor("#ffffff"));
			tt_labeled_big.SetAllCaps(false);
			tt_labeled_big.SetCursorVisible(false);
			tt_labeled_big.Focusable = false;
			tt_labeled_big.SetPadding(5, 10, 5, 10);
			tt_labeled_big.Top = 0;
			tt_labeled_big.TextSize = (float)Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Xamarin.Forms.Label))*5;
			tt_labeled_big.Text = "";
			tt_labeled_big.TextAlignment = TextAlignment.Center;
			tt_labeled_big.Gravity = GravityFlags.Center;
			mainLayout.AddView(tt_labeled_big);

			tt_labeled = new TextView(Context);
			var tt_lp = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			tt_labeled.LayoutParameters = tt_lp;
			tt_labeled.SetBackgroundColor(Color.Transparent);
			tt_labeled.BackgroundTintMode = PorterDuff.Mode.Lighten;
			tt_labeled.SetTextColor(Color.ParseColor("#ffffff"));
			tt_labeled.SetAllCaps(false);
			tt_labeled.SetCursorVisible(false);
			tt_labeled.Focusable = false;
			tt_labeled.SetPadding(5, 10, 5, 10);
			tt_labeled.Top = 0;
			tt_labeled.TextSize = (float)Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Xamarin.Forms.Label))+5;
			// The instruction text is looked up from the configuration using the page's expected
			// expression.
			tt_labeled.Text = loginUser.AppConfiguration.GetExpressionsRequest(pr);
			tt_labeled.SetHeight(200);
			tt_labeled.TextAlignment = TextAlignment.Center;
			tt_labeled.Gravity = GravityFlags.Center;
			mainLayout.AddView(tt_labeled);

			var image_ojos = new ImageView(Context);
			var tt_lp_image_ojos = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.WrapContent);
			tt_lp_image_ojos.AddRule(LayoutRules.AlignParentBottom);
			image_ojos.LayoutParameters = tt_lp_image_ojos;
			image_ojos.SetBackgroundColor(Color.Transparent);
			image_ojos.Focusable = false;
			image_ojos.SetPadding(0, 0, 0, 0);
			image_ojos.Visibility = ViewStates.Visible;
			image_ojos.Bottom = 0;
			image_ojos.Left = 0;
			image_ojos.SetMaxHeight(150);
			image_ojos.SetMinimumHeight(100);
			image_ojos.SetScaleType(ImageView.ScaleType.CenterInside);
			image_ojos.SetBackgroundResource(Resource.Drawable.ojos);
			mainLayout.AddView(image_ojos);
			var scan_width = 80;
			var p = width - scan_width;
			var p2 = height - scan_width;
			mnSpinner = new ProgressBar(Context);
			var mnSpinner_lp = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
			mnSpinner.LayoutParameters = mnSpinner_lp;
			mnSpinner.SetBackgroundColor(Xamarin.Forms.Color.White.ToAndroid());
			mnSpinner.IndeterminateTintList= Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.ParseColor("#3a3a5b"));
			mnSpinner.IndeterminateTintMode = PorterDuff.Mode.Multiply;
			mnSpinner.Indeterminate = true;
			mnSpinner.Focusable = false;
			// Padding leaves an 80-pixel square in the centre: on a 1080×2160 display p is 1000
			// and p2 is 2080, so 500 px pads each side and 1040 px pads top and bottom.
			mnSpinner.SetPadding(p / 2, p2 /2, p / 2, p2 / 2);
			mnSpinner.MaxHeight = scan_width;
			mnSpinner.MinHeight = scan_width;
			mnSpinner.Top = 0;
			mnSpinner.Visibility = ViewStates.Gone;
			mnSpinner.SetForegroundGravity(GravityFlags.Center);
			
			mainLayout.AddView(mnSpinner);

			AddView(mainLayout);
		}
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			base.OnLayout(changed, l, t, r, b);

			// Remeasuring is skipped when the bounds are unchanged.
			if (changed == false)
			{
				return;
			}

			int width = r - l;
			int height = b - t;

			int fixedWidthSpec = View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);
			int fixedHeightSpec = View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly);

			mainLayout.Measure(fixedWidthSpec, fixedHeightSpec);
			mainLayout.Layout(0, 0, r - l, b - t);
		}
		public void SetupEventHandlers()
		{
			// From here on the camera lifecycle is driven by the surface callbacks below.
			liveView.SurfaceTextureListener = this;
		}
		/// <summary>
		/// Every key is reported as unhandled without reaching the base renderer.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			return false;
		}
		#region Render Photo
		/// <summary>
		/// Counts down 3-2-1 at 500 ms steps when enabled, then creates one empty result per
		/// configured shot with Ids from zero. After InitialDelay it fills each result from the
		/// live frame. A shot whose capture throws is dropped, so the returned list can be shorter
		/// than CameraShots. The camera is left open, with only its preview stopped.
		/// </summary>
		public async Task<List<Resultados>> TakePhotos()
		{
			if (loginUser.AppConfiguration.LivenessProofCountDown)
			{
				tt_labeled_big.Text = "3";
				await Task.Delay(500);
				tt_labeled_big.Text = "2";
				await Task.Delay(500);
				tt_labeled_big.Text = "1";
				await Task.Delay(500);
			}
			// The renderer's height-to-width ratio sets the crop height: for a 1080×2160 renderer
			// it is 2, so each frame keeps a height of twice its width.
			decimal proporcion = Math.Round((decimal)Height / Width, 5);
			var shots = new List<Resultados>();
			for (int i = 0; i < loginUser.AppConfiguration.CameraShots; i++)
			{
				var r = new Resultados()
				{
					Id = i,
					Img = null,
					Width = 0,
					Height = 0,
					Thumbnail = null
				};
				// This countdown fires only on the first pass, showing the total shot count for
				// 500 ms.
				if (loginUser.AppConfiguration.LivenessProofCountDown == false && loginUser.AppConfiguration.LivenessProofCountDownOnlyOne && i == 0)
				{
					tt_labeled_big.Text = (loginUser.AppConfiguration.CameraShots - i).ToString();
					await Task.Delay(500);
				}
				shots.Add(r);
			}

			shots = shots.OrderBy(item=>item.Id).ToList();
			await Task.Delay(loginUser.AppConfiguration.InitialDelay);
			tt_labeled_big.Visibility = ViewStates.Gone;
			tt_labeled.SetBackgroundColor(Color.ParseColor("#5A000000"));
			tt_labeled.SetShadowLayer(1, 1, 1, Color.White);
			// The loop runs over a copy, so removing a failed shot from shots does not disturb the
			// iteration.
			foreach (var item in shots.ToList())
			{
				try
				{
					await Task.Delay(loginUser.AppConfiguration.CameraInterval);
					Bitmap img_origin = Bitmap.CreateBitmap(liveView.Bitmap, 0, 0, liveView.Bitmap.Width, (int)(liveView.Bitmap.Width * proporcion));
					double aspectoFoto = (double)img_origin.Width / img_origin.Height;
					int w = 250;
					// The thumbnail keeps the crop's aspect at a width of 250: a 1080×2160 crop
					// gives an aspect of 0.5 and a 250×500 thumbnail.
					double eh = Math.Round(w / aspectoFoto);
					var thumbnailBitmap = Bitmap.CreateScaledBitmap(img_origin, w, (int)eh, false);
					MemoryStream ms_thumbnail = new MemoryStream();
					await thumbnailBitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms_thumbnail);
					thumbnailBitmap.Recycle();
					byte[] thumbnail = ms_thumbnail.ToArray();

					int max = loginUser.AppConfiguration.CameraMaxWidth;
					// Only frames at least CameraMaxWidth wide are downscaled: with a maximum of
					// 720, a 1080×2160 crop becomes 720×1440.
					if (img_origin.Width >= max)
					{
						//Manenemos el aspecto
						double aspecto = (double)img_origin.Width / img_origin.Height;
						double h = Math.Round(max / aspecto);
						img_origin = Bitmap.CreateScaledBitmap(img_origin, max, (int)h, false);
					}
					MemoryStream ms_img = new MemoryStream();
					await img_origin.CompressAsync(Bitmap.CompressFormat.Jpeg, loginUser.AppConfiguration.CameraCompressionQuantity, ms_img);
					img_origin.Recycle();
					byte[] img = ms_img.ToArray();
					item.Img = img;
					// Records the live view's full dimensions, not the size of the cropped or
					// scaled JPEG.
					item.Width = liveView.Bitmap.Width;
					item.Height = liveView.Bitmap.Height;
					item.Thumbnail = thumbnail;
					img_origin = null;
					thumbnailBitmap = null;
					ms_img = null;
					thumbnail = null;
					ms_thumbnail = null;
				}
				catch (Exception)
				{
					shots.Remove(item);
				}
			}
			mnSpinner.Visibility = ViewStates.Visible;
			// Passing false only stops the preview; the camera is released later, when the surface
			// is destroyed.
			StopCamera(false);
			return shots;
		}
		void StopCamera(bool release)
		{
			// Once the surface is destroyed the camera is released and gone, and a capture still
			// running has nothing left to stop.
			if (camera == null)
				return;
			camera.StopPreview();
			if (release)
			{
				camera.Release();
				camera = null;
			}
		}
		/// <summary>
		/// Must run after the camera is opened and configured, and the page receives results only
		/// when every shot has been attempted.
		/// </summary>
		async void StartCamera()
		{
			camera.StartPreview();
			var r = await TakePhotos();
			((MyReconocedor)Element).SetPhotoResult(r);
		}
		#endregion
		public void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height)
		{
			// Camera index 0 is used on single-camera devices; otherwise the configured facing
			// value is taken as the index.
			var sel_camara = 0;
			if (Android.Hardware.Camera.NumberOfCameras > 1)
			{
				sel_camara = (int)loginUser.AppConfiguration.PreferCameraFacing;
			}
			camera = Android.Hardware.Camera.Open(sel_camara);
			var parameters = camera.GetParameters();
			// Preview sizes are tried in four stages, each taking the widest match: the exact
			// surface size, then the same height/width ratio rounded to five places, then any
			// ratio at or below it, then any size at all.
			decimal aspect = Math.Round((decimal)height / width, 5);
			Size size = null;
			List<Size> sizes;
			sizes = parameters.SupportedPreviewSizes.Where(s => width == s.Width && height == s.Height)
							 .OrderByDescending(s => s.Width).ToList();
			if (sizes.Count() > 0)
			{
				size = sizes.FirstOrDefault();
			}
			if (size == null)
			{
				sizes = parameters.SupportedPreviewSizes.Where(s => Math.Round((decimal)s.Width / s.Height, 5) == aspect)
							 .OrderByDescending(s => s.Width).ToList();
				if (sizes.Count() > 0)
				{
					size = sizes.FirstOrDefault();
				}
			}
			if (size == null)
			{
				sizes = parameters.SupportedPreviewSizes.Where(s => Math.Round((decimal)s.Width / s.Height, 5) <= aspect)
							 .OrderByDescending(s => s.Width).ToList();
				if (sizes.Count() > 0)
				{
					size = sizes.FirstOrDefault();
				}
			}
			if (size == null)
			{
				sizes = parameters.SupportedPreviewSizes
							 .OrderByDescending(s => s.Width).ToList();
				if (sizes.Count() > 0)
				{
					size = sizes.FirstOrDefault();
				}
			}
			parameters.SetPreviewSize(size.Width, size.Height);
			camera.SetParameters(parameters);
			camera.SetPreviewTexture(surface);
			// Rotates the preview 90 degrees.
			camera.SetDisplayOrientation(90);
			StartCamera();
		}
		public bool OnSurfaceTextureDestroyed(SurfaceTexture surface)
		{
			StopCamera(true);
			// Returning true tells the TextureView to release the SurfaceTexture itself.
			return true;
		}
		public void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height) { }
		public void OnSurfaceTextureUpdated(SurfaceTexture surface) {}

	}
}
