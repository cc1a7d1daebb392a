// The SOLIDWORKS stand-in program: stands for the SOLIDWORKS window as the add-in's host. At start it
// loads the add-ins the per-user registration lists; it shows the menu items they add for the active
// document's type and calls their callbacks, runs the installed launcher macro (Tools > Macro > Run),
// lists the open documents and their features, and is the window Frame() gives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public class MainWindow : Form
    {
        readonly SldWorks app = new SldWorks();
        readonly Loader loader;
        readonly MenuStrip menus = new MenuStrip();
        readonly TreeView docs = new TreeView { Dock = DockStyle.Fill };
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        readonly Timer timer = new Timer { Interval = 500 };
        string shown;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainWindow());
        }

        public MainWindow()
        {
            Text = "SOLIDWORKS (stand-in)";
            Size = new Size(720, 480);
            loader = new Loader(app);
            var strip = new StatusStrip();
            strip.Items.Add(status);
            Controls.AddRange(new Control[] { docs, menus, strip });
            MainMenuStrip = menus;
            app.MenusChanged += BuildMenus;
            // Picking a document (or one of its features) makes it the active one, as its window would.
            docs.AfterSelect += (s, e) =>
            {
                var n = e.Node;
                while (n.Parent != null) n = n.Parent;
                int err = 0;
                if (n.Tag is IModelDoc2 d && d != app.ActiveDoc) { app.ActivateDoc3(d.Title, false, 0, ref err); BuildMenus(); }
            };
            timer.Tick += (s, e) => ShowDocs();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            app.FrameHandle = Handle.ToInt64();
            BuildMenus();
            status.Text = loader.LoadStartup();
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            loader.Unload();
            base.OnFormClosed(e);
        }

        int DocType => (app.ActiveDoc as IModelDoc2)?.GetType() ?? 0;

        void Try(string what, Func<object> work)
        {
            try { status.Text = what + (work() is string s ? ": " + s : ""); }
            catch (Exception ex) { status.Text = what + " failed: " + (ex.InnerException ?? ex).Message; }
        }

        ToolStripMenuItem Sub(ToolStripItemCollection items, string text) =>
            items.OfType<ToolStripMenuItem>().FirstOrDefault(m => m.Text == text) ?? (ToolStripMenuItem)items.Add(text);

        void BuildMenus()
        {
            menus.Items.Clear();
            Sub(Sub(menus.Items, "Tools").DropDownItems, "Macro").DropDownItems.Add("Run", null, (s, e) => RunMacro());
            // An add-in's "Text@Menu" item goes on the menu Menu, for the active document's type only.
            foreach (var item in app.MenuItems.Where(i => i.DocType == DocType))
            {
                int at = item.Text.IndexOf('@');
                var top = Sub(menus.Items, at < 0 ? "Tools" : item.Text.Substring(at + 1));
                var mi = (ToolStripMenuItem)top.DropDownItems.Add(at < 0 ? item.Text : item.Text.Substring(0, at));
                mi.Click += (s, e) => Try(mi.Text, () => loader.Call(item.Callback));
                mi.MouseEnter += (s, e) => status.Text = item.Hint;
                top.DropDownOpening += (s, e) => { try { mi.Enabled = Convert.ToInt32(loader.Call(item.Enable) ?? 1) != 0; } catch (Exception) { } };
            }
        }

        // As the macro does: on an error it says so in a message box.
        void RunMacro()
        {
            try { status.Text = "Macro: " + loader.RunMacro(); }
            catch (Exception ex) { MessageBox.Show(this, (ex.InnerException ?? ex).Message, "Macro failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
        }

        // The tree is rebuilt only when a document or feature changed, so a selection stays put.
        void ShowDocs()
        {
            var nodes = app.Docs.Select(d => Node((d == app.ActiveDoc ? "* " : "") + d.Title + (d.Visible ? "" : " (hidden)"), d, d.Features)).ToArray();
            string now = string.Join("|", nodes.Select(Flat));
            if (now == shown) return;
            shown = now;
            docs.BeginUpdate();
            docs.Nodes.Clear();
            docs.Nodes.AddRange(nodes);
            docs.ExpandAll();
            docs.EndUpdate();
        }

        static TreeNode Node(string text, object tag, IEnumerable<IFeature> subs) =>
            new TreeNode(text, subs.Select(f => Node(f.Name + " (" + f.TypeName + ")", f, f.Subs)).ToArray()) { Tag = tag };

        static string Flat(TreeNode n) => n.Text + "[" + string.Join(",", n.Nodes.Cast<TreeNode>().Select(Flat)) + "]";
    }
}
