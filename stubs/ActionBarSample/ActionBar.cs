// Stands in for the MonoDroid.ActionBarSample library: an action bar built in code, holding a home
// icon, a title, one button per action (its text over its drawable) and a progress indicator.
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace MonoDroid.ActionBarSample
{
    public class ActionBarAction
    {
        public int Drawable { get; private set; }
        public string Text { get; private set; }
        private readonly Action<View> mClick;

        public ActionBarAction(Context context, int drawable, string text, Action<View> click)
        {
            Drawable = drawable;
            Text = text;
            mClick = click;
        }

        public void PerformAction(View view)
        {
            if (mClick != null)
                mClick(view);
        }
    }

    public class ActionBar : LinearLayout
    {
        private readonly ImageView mHomeView;
        private readonly TextView mTitleView;
        private readonly LinearLayout mActionsView;
        private readonly ProgressBar mProgressView;
        private ActionBarAction mHomeAction;

        public ActionBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Orientation = Orientation.Horizontal;
            mHomeView = new ImageView(context);
            mTitleView = new TextView(context);
            mActionsView = new LinearLayout(context);
            mProgressView = new ProgressBar(context);
            mProgressView.Visibility = ViewStates.Gone;
            mHomeView.Click += delegate
            {
                if (mHomeAction != null)
                    mHomeAction.PerformAction(mHomeView);
            };
            AddView(mHomeView);
            AddView(mTitleView);
            AddView(mProgressView);
            AddView(mActionsView);
        }

        public void SetTitle(int resid)
        {
            mTitleView.SetText(resid);
        }

        public void SetTitle(string title)
        {
            mTitleView.Text = title;
        }

        public void SetHomeAction(ActionBarAction action)
        {
            mHomeAction = action;
            mHomeView.SetImageResource(action.Drawable);
        }

        public void AddAction(ActionBarAction action)
        {
            Button button = new Button(Context);
            button.Text = action.Text;
            button.SetBackgroundResource(action.Drawable);
            button.Click += delegate { action.PerformAction(button); };
            mActionsView.AddView(button);
        }

        public void RemoveAllActions()
        {
            mActionsView.RemoveAllViews();
        }

        public void SetProgressBarVisibility(ViewStates visibility)
        {
            mProgressView.Visibility = visibility;
        }
    }
}
