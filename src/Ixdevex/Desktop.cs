/*
 * Holds the pane tree of a viewer window and mirrors it in a WinForms TreeView. Each Workspace
 * owns a root Pane whose Panes lists form the tree. DesktopWindow keeps one focused pane, and
 * splits, tabs and removes panes by ID. Each focus change rebuilds the whole TreeView. Show fills
 * the focused pane, so focus decides where content lands.
 */
using Ixdevex.Desktop;
using Ixdevex.Lists;
using Ixdevex.UI.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Ixdevex.Desktop {

	interface IStyled {
		LayoutStyle LayoutStyle { get; set; }
	}

	[Serializable]
	class Layout : Persistent {
	}

	[Serializable]
	class LayoutStyle : Persistent {
	}

	[Serializable]
	class Workspace : Persistent {
		public Pane Root;
	}

}

namespace Ixdevex.UI.Desktop {

	[Serializable]
	struct PaneType {
		/// <summary>
		/// Never assigned, so Tabs holds Value 0, which equals the default PaneType that every new
		/// Pane starts with.
		/// </summary>
		public static readonly PaneType Tabs;
		public int Value;

		public PaneType(int value) => Value = value;
	}

	[Serializable]
	class Pane : IClassified {
		public string ID, ViewID;
		public PaneType PaneType;
		public List<Pane> Panes = new List<Pane>();
		public Pane Parent;
		public IClassified Content;
		public Layout Layout;
		public Persistent Selected;

		/// <summary>
		/// Pre-order walk: this pane, then each child's subtree in list order. A root with children
		/// a (holding a1) and b yields root, a, a1, b.
		/// </summary>
		public IEnumerable<Pane> All() => Panes.SelectMany(p => p.All()).Prepend(this);
		public override string ToString() => $"{ID} {Content} {Selected}";
	}

	class DesktopWindow : Form, IStyled {
		readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
		Workspace workspace;
		Pane focus;
		int lastID;

		public DesktopWindow() {
			Controls.Add(tree);
			Workspace = new Workspace { Root = new Pane { ID = "main" } };
			Show();
		}

		public LayoutStyle LayoutStyle { get; set; }

		public Workspace Workspace {
			get => workspace;
			set {
				workspace = value;
				MoveFocus(value.Root);
			}
		}

		public void Show(IClassified content, Layout layout, string viewID) {
			focus.Content = content;
			focus.Layout = layout;
			focus.ViewID = viewID;
			Draw();
		}

		public Pane GetPane(string paneID) => Find(p => p.ID == paneID);

		public string AddTab(string paneIDPrev) => SplitPane(paneIDPrev, PaneType.Tabs);

		public void AddTab(string paneIDPrev, string paneID) => SplitPane(paneIDPrev, paneID, NewID(), PaneType.Tabs);

		/// <summary>
		/// Arguments run left to right, so the first NewID names the new pane and the second its
		/// container. Splitting a lone root gives pane p1 in container p2.
		/// </summary>
		public string SplitPane(string paneIDPrev, PaneType paneType) => SplitPane(paneIDPrev, NewID(), NewID(), paneType);

		public string SplitPane(string paneIDPrev, string paneIDNew, string paneID, PaneType paneType) {
			Pane prev = GetPane(paneIDPrev), container = prev.Parent;
			// Wraps prev in a new container of the requested type unless its parent already has
			// that type; a root, having no parent, is always wrapped. The container takes prev's
			// place before prev moves into it.
			if (container?.PaneType.Equals(paneType) != true) {
				container = new Pane { ID = paneID, PaneType = paneType };
				Replace(prev, container);
				container.Panes.Add(prev);
				prev.Parent = container;
			}
			var pane = new Pane { ID = paneIDNew, Parent = container };
			container.Panes.Insert(container.Panes.IndexOf(prev) + 1, pane);
			MoveFocus(pane);
			return paneIDNew;
		}

		public void RemovePane(string paneID) {
			Pane pane = GetPane(paneID), container = pane.Parent;
			container.Panes.Remove(pane);
			// A container left with one child is replaced by that child. The detached container
			// still lists it, so focus goes to the survivor, or to the first remaining sibling.
			if (container.Panes.Count == 1)
				Replace(container, container.Panes[0]);
			MoveFocus(container.Panes[0]);
		}

		public bool SetFocus(Persistent obj) => MoveFocus(Find(p => obj.Equals(p.Content)));

		public bool SetFocus(Persistent obj, IIxdevexList search) {
			Pane pane = Find(p => p.Content is IIxdevexList list && list.SequenceEqual(search));
			if (pane != null)
				pane.Selected = obj;
			return MoveFocus(pane);
		}

		public bool SetFocus(string paneID) => MoveFocus(GetPane(paneID));

		public bool SelectContainer() => MoveFocus(focus.Parent);

		bool MoveFocus(Pane pane) {
			// Returns false for a null or already focused pane, but redraws either way.
			bool moved = pane != null && pane != focus;
			focus = pane ?? focus;
			Draw();
			return moved;
		}

		Pane Find(Func<Pane, bool> predicate) => workspace.Root.All().FirstOrDefault(predicate);

		string NewID() {
			string id;
			// Skips IDs already in the tree, such as one a caller chose. The counter only grows,
			// so two calls before any insertion never collide.
			do id = "p" + ++lastID; while (GetPane(id) != null);
			return id;
		}

		void Replace(Pane old, Pane pane) {
			pane.Parent = old.Parent;
			if (old.Parent == null)
				workspace.Root = pane;
			else
				old.Parent.Panes[old.Parent.Panes.IndexOf(old)] = pane;
		}

		void Draw() {
			tree.Nodes.Clear();
			tree.Nodes.Add(Node(workspace.Root));
			tree.ExpandAll();
			// Nodes are found by Name, which Node sets to the pane ID; if the focused pane is not
			// in the tree, indexing [0] throws.
			tree.SelectedNode = tree.Nodes.Find(focus.ID, true)[0];
		}

		TreeNode Node(Pane pane) => new TreeNode(pane.ToString(), pane.Panes.Select(Node).ToArray()) { Name = pane.ID };
	}

}
