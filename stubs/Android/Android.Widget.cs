// Stand-in for Android.Widget: text views, buttons, check boxes, images, progress and seek bars,
// the layouts with their layout parameters, the expandable list with its adapter, and toasts.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => text;
            set { text = value ?? ""; Host.Touch(); }
        }

        public string Hint { get; set; }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public Typeface Typeface { get; private set; }

        /// <summary>
        /// These three do nothing in this stub, unlike Android, which applies the color, width and
        /// single-line mode.
        /// </summary>
        public void SetTextColor(Color color) { }
        public void SetWidth(int pixels) { }
        public void SetSingleLine() { }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { Typeface = Typeface.Create(tf, style); }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;

        protected CompoundButton(Context context) : base(context) { }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                Host.Touch();
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        internal int ImageResource;
        internal Bitmap Bitmap;

        public void SetImageResource(int resId) { ImageResource = resId; Bitmap = null; }
        public void SetImageBitmap(Bitmap bm) { Bitmap = bm; ImageResource = 0; }
    }

    public class ProgressBar : View
    {
        int progress;

        public ProgressBar(Context context) : base(context) { }

        public int Max { get; set; } = 100;
        public bool Indeterminate { get; set; } = true;

        /// <summary>The progress within 0..Max; a change is reported, as by the user or by code.</summary>
        public int Progress
        {
            get => progress;
            set
            {
                value = Math.Max(0, Math.Min(Max, value));
                if (value == progress) return;
                progress = value;
                Host.Touch();
                OnProgressChanged();
            }
        }

        internal virtual void OnProgressChanged() { }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { Indeterminate = false; }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>True while the phone's user drags the bar; a change made by code is not from the user.</summary>
        internal bool Dragging;

        internal override void OnProgressChanged() => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(Progress, Dragging));

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(int progress, bool fromUser) { Progress = progress; FromUser = fromUser; }
            public int Progress { get; }
            public bool FromUser { get; }
        }
    }

    public enum LayoutRules
    {
        RightOf = 1, CenterVertical = 15
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context) { }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? new LayoutParams();

        public new class LayoutParams : MarginLayoutParams
        {
            public int Span { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? new LayoutParams();

        public new class LayoutParams : MarginLayoutParams
        {
            /// <summary>
            /// Both AddRule overloads ignore their rule in this stub, unlike Android, which stores
            /// it for laying out the child.
            /// </summary>
            public void AddRule(LayoutRules verb) { }
            public void AddRule(LayoutRules verb, int subject) { }
        }
    }

    public class ScrollView : ViewGroup
    {
        public ScrollView(Context context) : base(context) { }
    }

    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context) { }
    }

    public interface IExpandableListAdapter
    {
        int GroupCount { get; }
        int GetChildrenCount(int groupPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        internal event Action Changed;

        public abstract int GroupCount { get; }
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract bool HasStableIds { get; }
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);

        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    }

    /// <summary>
    /// Shows its adapter's rows as child views: each group row, then the child rows of the
    /// expanded groups, rebuilt whenever the adapter, a group's state or the data changes.
    /// </summary>
    public class ExpandableListView : ListView
    {
        IExpandableListAdapter adapter;
        readonly HashSet<int> expanded = new HashSet<int>();

        public ExpandableListView(Context context) : base(context) { }

        public event EventHandler<GroupExpandEventArgs> GroupExpand;
        public event EventHandler<GroupCollapseEventArgs> GroupCollapse;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            if (this.adapter is BaseExpandableListAdapter old) old.Changed -= Rebuild;
            this.adapter = adapter;
            expanded.Clear();
            if (adapter is BaseExpandableListAdapter b) b.Changed += Rebuild;
            Rebuild();
        }

        public bool ExpandGroup(int groupPosition)
        {
            if (adapter == null || groupPosition < 0 || groupPosition >= adapter.GroupCount || !expanded.Add(groupPosition)) return false;
            Rebuild();
            GroupExpand?.Invoke(this, new GroupExpandEventArgs(groupPosition));
            return true;
        }

        public bool CollapseGroup(int groupPosition)
        {
            if (!expanded.Remove(groupPosition)) return false;
            Rebuild();
            GroupCollapse?.Invoke(this, new GroupCollapseEventArgs());
            return true;
        }

        void Rebuild()
        {
            RemoveAllViews();
            if (adapter == null) return;
            expanded.RemoveWhere(g => g >= adapter.GroupCount);
            for (int g = 0; g < adapter.GroupCount; g++)
            {
                int group = g;
                // The convertView argument is always null here, so the adapter builds every row
                // anew on each rebuild, where Android passes a scrolled-off row for reuse when it
                // has one; every row is added as a child, not just the visible ones.
                var row = adapter.GetGroupView(g, expanded.Contains(g), null, this);
                row.RowClick = () => { if (!CollapseGroup(group)) ExpandGroup(group); };
                AddView(row);
                if (!expanded.Contains(g)) continue;
                int n = adapter.GetChildrenCount(g);
                for (int c = 0; c < n; c++) AddView(adapter.GetChildView(g, c, c == n - 1, null, this));
            }
        }

        public class GroupExpandEventArgs : EventArgs
        {
            public GroupExpandEventArgs(int groupPosition) { GroupPosition = groupPosition; }
            public int GroupPosition { get; }
        }

        /// <summary>
        /// Unlike Xamarin.Android's args for this event, these carry no group position.
        /// </summary>
        public class GroupCollapseEventArgs : EventArgs
        {
        }
    }

    public enum ToastLength
    {
        Short = 0
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) { this.text = text; }

        /// <summary>
        /// The duration is ignored in this stub; Show records the text at once, unlike Android,
        /// which displays the toast for the given length.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => Host.AddToast(text);
    }
}
