// Stand-in for Android.Views: the view tree, layout parameters, menus and the inflaters that build
// views and menus from the app's layout and menu XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.StandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0, Invisible = 4, Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        Left = 3, Right = 5, Center = 17
    }

    public interface IViewParent
    {
    }

    public class View : Java.Lang.Object
    {
        ViewStates visibility;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public string ContentDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        /// <summary>
        /// Always false in this stub, unlike Android, where a view's activated state can be set.
        /// </summary>
        public bool Activated { get; }
        public int PaddingLeft { get; private set; }

        /// <summary>Set by an ExpandableListView on the rows it builds: tapping the row runs it.</summary>
        internal Action RowClick;

        public ViewStates Visibility
        {
            get => visibility;
            set { visibility = value; Host.Touch(); }
        }

        public event EventHandler Click;

        internal bool HasClick => Click != null;

        public virtual bool PerformClick()
        {
            if (Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Both background setters do nothing in this stub, unlike Android, which draws the given
        /// background.
        /// </summary>
        public void SetBackgroundResource(int resid) { }
        public void SetBackgroundColor(Color color) { }
        /// <summary>
        /// Only the left padding is kept in this stub; Android keeps all four sides.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; }

        public View FindViewById(int id) => Find(id);
        public T FindViewById<T>(int id) where T : View => (T)Find(id);

        internal virtual View Find(int id) => Id == id ? this : null;

        /// <summary>Visible here and in every parent.</summary>
        internal bool IsShown => Visibility == ViewStates.Visible && (!(Parent is View p) || p.IsShown);
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        internal IReadOnlyList<View> Children => children;

        public void AddView(View child)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters = GenerateLayoutParams(child.LayoutParameters);
            child.Parent = this;
            children.Add(child);
            Host.Touch();
        }

        public void RemoveAllViews()
        {
            foreach (var c in children) c.Parent = null;
            children.Clear();
            Host.Touch();
        }

        /// <summary>A child's layout parameters as this group keeps them: its own kind, else new ones.</summary>
        protected virtual LayoutParams GenerateLayoutParams(LayoutParams p) => p ?? new LayoutParams();

        internal override View Find(int id)
        {
            if (Id == id) return this;
            foreach (var c in children)
            {
                var v = c.Find(id);
                if (v != null) return v;
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
        }

        public class MarginLayoutParams : LayoutParams
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    public interface IMenu
    {
    }

    sealed class MenuItemImpl : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; internal set; }
        internal string Title;
    }

    sealed class MenuImpl : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItemImpl> Items = new List<MenuItemImpl>();
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context context;

        public MenuInflater(Context context) { this.context = context; }

        /// <summary>Adds the items of Resources/menu/&lt;name&gt;.xml (or Resources/xml/&lt;name&gt;.xml).</summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            var res = context.Resources;
            var kind = res.KindOf(menuRes) == "Xml" ? "Xml" : "Menu";
            var root = res.Xml(menuRes, kind, kind.ToLowerInvariant());
            // Items are gathered from every depth into one flat list with only id and title, so a
            // submenu's items join the top menu, unlike Android, which builds submenus and reads
            // more item attributes.
            foreach (var e in root.Descendants("item"))
            {
                var id = (string)e.Attribute(Resources.AndroidNs + "id");
                ((MenuImpl)menu).Items.Add(new MenuItemImpl
                {
                    ItemId = id == null ? 0 : LayoutInflater.IdOf(res, id),
                    Title = res.Text((string)e.Attribute(Resources.AndroidNs + "title"))
                });
            }
            Host.Touch();
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;

        public LayoutInflater(Context context) { this.context = context; }

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>Builds the view tree of Resources/layout/&lt;Name&gt;.xml.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = context.Resources.Xml(resource, "Layout", "layout");
            var v = Build(xml);
            if (root != null && attachToRoot) { root.AddView(v); return root; }
            return v;
        }

        internal static int IdOf(Resources res, string value)
        {
            var name = value.Substring(value.IndexOf('/') + 1);
            return res.Find("Id", name);
        }

        static readonly string[] Simple = { "Android.Widget.", "Android.Views.", "Android.Webkit." };

        static Type TypeOf(string element)
        {
            var stub = typeof(View).Assembly;
            Type t = null;
            if (!element.Contains('.'))
                t = Simple.Select(n => stub.GetType(n + element)).FirstOrDefault(x => x != null);
            else
                t = stub.GetTypes().Concat(Host.AppAssembly.GetTypes())
                    .FirstOrDefault(x => string.Equals(x.FullName, element, StringComparison.OrdinalIgnoreCase));
            if (t == null || !typeof(View).IsAssignableFrom(t)) throw new InvalidOperationException("layout element <" + element + "> is not a known view class");
            return t;
        }

        View Build(XElement e)
        {
            var res = context.Resources;
            XNamespace a = Resources.AndroidNs;
            if (e.Name.LocalName == "include")
                return Inflate(res.Find("Layout", ((string)e.Attribute("layout")).Substring(8)), null, false);
            // Only id, text, hint, checked, contentDescription and visibility are read from each
            // element in this stub; Android's inflater also applies size, layout and style
            // attributes, which are ignored here.
            var v = (View)Activator.CreateInstance(TypeOf(e.Name.LocalName), context);
            var id = (string)e.Attribute(a + "id");
            if (id != null) v.Id = IdOf(res, id);
            if (v is Android.Widget.TextView tv)
            {
                var text = res.Text((string)e.Attribute(a + "text"));
                if (text != null) tv.Text = text;
                tv.Hint = res.Text((string)e.Attribute(a + "hint"));
            }
            if (v is Android.Widget.CompoundButton cb && (string)e.Attribute(a + "checked") == "true") cb.Checked = true;
            v.ContentDescription = res.Text((string)e.Attribute(a + "contentDescription"));
            switch ((string)e.Attribute(a + "visibility"))
            {
                case "invisible": v.Visibility = ViewStates.Invisible; break;
                case "gone": v.Visibility = ViewStates.Gone; break;
            }
            foreach (var c in e.Elements())
            {
                if (!(v is ViewGroup g)) throw new InvalidOperationException("<" + e.Name.LocalName + "> cannot hold child views");
                g.AddView(Build(c));
            }
            return v;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => new Display();
    }

    public class Display : Java.Lang.Object
    {
        internal Display() { }
        /// <summary>
        /// Always 720 in this stub, from the fixed screen metrics, unlike Android, where the
        /// display reports the device's width.
        /// </summary>
        public int Width => Android.Util.DisplayMetrics.Screen.WidthPixels;
    }
}
