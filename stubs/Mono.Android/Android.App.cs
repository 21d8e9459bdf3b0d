// Stand-in for Android.App (Activity, ActivityAttribute), Android.Content (Context, Resources,
// ColorStateList), Android.OS.Bundle, Android.Runtime.ResourceIdManager and Android.Util.DisplayMetrics:
// what the head (norraRix.Personas.Droid) uses. The phone's part (starting an activity and walking it through its
// lifecycle) is done by the launcher through the Perform* members.
using Android.Content.Res;
using Android.OS;
using Android.Util;
using StandIn;
using System;
using System.Reflection;

namespace Android.App
{
    /// <summary>
    /// Marks an activity; the launcher starts the one with MainLauncher = true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }
    }

    /// <summary>
    /// A screen of the app. The system calls the On* members; here the launcher does, through
    /// the Perform* members, in Android's order.
    /// </summary>
    public class Activity : Android.Content.Context
    {
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnStart() { }

        protected virtual void OnResume() { }

        protected virtual void OnPause() { }

        protected virtual void OnStop() { }

        protected virtual void OnDestroy() { }

        /// <summary>
        /// Back with nothing left to handle it: the activity finishes.
        /// </summary>
        public virtual void OnBackPressed() => Finish();

        public void Finish() => IsFinishing = true;

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();
    }
}

namespace Android.Content
{
    public class Context
    {
        private Resources resources;

        /// <summary>
        /// The app's resources: those of the assembly that holds this context's class.
        /// </summary>
        public virtual Resources Resources => resources ??= new Resources(GetType().Assembly);
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        private readonly Assembly app;

        internal Resources(Assembly app)
        {
            this.app = app;
        }

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        /// <summary>
        /// Name of a resource id of the app's Resource class (e.g. "ojos" for Resource.Drawable.ojos);
        /// null when the id is unknown.
        /// </summary>
        public string GetResourceEntryName(int resid)
        {
            foreach (var type in app.GetTypes())
                if (type.IsNested && type.DeclaringType.Name == "Resource")
                    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                        if (field.IsLiteral && field.FieldType == typeof(int) && (int)field.GetRawConstantValue() == resid)
                            return field.Name;
            return null;
        }
    }

    public class ColorStateList
    {
        private ColorStateList(Android.Graphics.Color color)
        {
            DefaultColor = color.ToArgb();
        }

        public int DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }
}

namespace Android.OS
{
    /// <summary>
    /// Saved state handed to OnCreate; the launcher starts the app fresh, with null.
    /// </summary>
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// The app's Resource class calls this from its static constructors so that library ids
        /// are renumbered at run time; here the compiled constants are already the final ids.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// The stand-in screen: its size is the one set on the device (StandIn.DeviceState).
    /// </summary>
    public class DisplayMetrics
    {
        public int WidthPixels => DeviceState.ScreenWidth;

        public int HeightPixels => DeviceState.ScreenHeight;

        /// <summary>
        /// Pixels per density-independent pixel (xxhdpi).
        /// </summary>
        public float Density => 3f;
    }
}
