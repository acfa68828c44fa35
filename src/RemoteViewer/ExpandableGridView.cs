using Android.Content;
using Android.Util;
using Android.Widget;

namespace RemoteViewer
{
    /// <summary>
    /// The favourites grid: a GridView that the home screen's layout places above the nearby grid.
    /// </summary>
    public class ExpandableGridView : GridView
    {
        public ExpandableGridView(Context context) : base(context)
        {
        }

        public ExpandableGridView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
