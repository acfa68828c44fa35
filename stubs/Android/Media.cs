// Stands in for Mono.Android's Android.Media.MediaPlayer: there is no sound, so it logs what it plays.
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        readonly string name;
        MediaPlayer(string name) { this.name = name; }
        public static MediaPlayer Create(Context context, int resid) => new MediaPlayer(ResourceTable.Name(resid));
        public void Start() { Log.Info("MediaPlayer", "play " + name); }
        public void Release() { }
    }
}
