/*
 * Shows one group of video fragments under a collapsible title and owns the PreviewItem controls
 * in its list. The group's ItemConfig supplies the title and the start time. Add subscribes the
 * header to each item's arrow, exit and context-menu events, and the move methods unsubscribe
 * before handing items to another header's Add. After each change to the list, UpdateTitle
 * rebuilds the title and recomputes the fragments' timestamps. It then raises SelChanged with the
 * selection count and a copy of the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoConverter
{
	/// <summary>
	/// Interaction logic for FragmentHeader.xaml
	/// </summary>
	public partial class FragmentHeader : UserControl
	{
		public event HeaderSelectionChanged SelChanged;
		public event ItemRemoved OnItemRemoved;
		public event DlgContextMenu OnContextMenu;
		public ItemConfig config = new ItemConfig();

		public FragmentHeader(string idName)
		{
			this.Id = idName;
			InitializeComponent();
		}

		/// <summary>
		/// A visible FoldImage means the group is open, so the data row collapses to height zero;
		/// otherwise the row is restored to 240.
		/// </summary>
		private void OnFoldOpen(object sender, MouseButtonEventArgs e)
		{
			if (FoldImage.Visibility == Visibility.Visible)
			{
				FoldImage.Visibility = Visibility.Hidden;
				OpenImage.Visibility = Visibility.Visible;
				DataRow.Height = new GridLength(0);
			}
			else
			{
				FoldImage.Visibility = Visibility.Visible;
				OpenImage.Visibility = Visibility.Hidden;
				DataRow.Height = new GridLength(240);
			}
		}

		public void UpdateTitle()
		{
			var s = config.GetTimeStamp();
			// Example: Id "A", a valid config and three items give "A yyyy-MM-dd HH:mm (3)"; with
			// an invalid config the timestamp part is empty.
			Title.Text = $"{Id}{s} ({FragmentsList.Items.Count})";

			ArrangeFragmentsByTime();
			OnSelectionChanged(null, null);
		}

		public void Add(PreviewItem item)
		{
			item.ArrowClicked += PreviewItemOnArrowClicked;
			item.WantExit += PreviewItemWantExit;
			item.OnContextMenu += PreviewItemContextMenu;
			FragmentsList.Items.Add(item);
			UpdateTitle();
		}

		public string Id { get; set; }
		public string FullId => Id + config.GetTimeStamp();

		public string Gid => config.GetGid();

		private void PreviewItemOnArrowClicked(PreviewItem sender, bool upArrow)
		{
			var list = FragmentsList.Items.OfType<PreviewItem>().ToList();
			var index = list.IndexOf(sender);
			if (index < 0)
			{
				return;
			}

			if (upArrow)
			{
				if (index == 0)
				{
					return;
				}

				FragmentsList.Items.Remove(sender);
				// Remove then Insert at index - 1 swaps the item with its upper neighbour; the
				// snapshot list keeps the old index meaningful.
				FragmentsList.Items.Insert(index - 1, sender);
			}
			else
			{
				if (index >= list.Count - 1)
				{
					return;
				}

				FragmentsList.Items.Remove(sender);
				FragmentsList.Items.Insert(index + 1, sender);
			}

			FragmentsList.SelectedItem = sender;

			ArrangeFragmentsByTime();
			OnSelectionChanged(null, null);
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A copy is passed so handlers cannot change this header's own config.
			var cfg = new ItemConfig(config);
			SelChanged?.Invoke(this, FragmentsList.SelectedItems.Count, cfg);
		}

		public int SelectedCount()
		{
			return FragmentsList.SelectedItems.Count;
		}

		public int Count()
		{
			return FragmentsList.Items.Count;
		}

		public bool DeleteSelected()
		{
			var deleted = false;
			// The selection is copied to an array first because removing items changes
			// SelectedItems during the loop.
			foreach (var o in FragmentsList.SelectedItems.Cast<object>().ToArray())
			{
				FragmentsList.Items.Remove(o);
				deleted = true;
			}

			if (deleted)
			{
				UpdateTitle();
			}

			return deleted;
		}

		public void DeleteAll()
		{
			FragmentsList.Items.Clear();
			UpdateTitle();
		}

		public int SetConfig(ItemConfig c)
		{
			config.Setup(c);
			Id = c.GetGid();
			UpdateTitle();
			// Returns the current selection count, the same number the SelChanged handlers
			// receive.
			return FragmentsList.SelectedItems.Count;
		}

		public int MoveSelected(FragmentHeader h)
		{
			if (h == null)
			{
				return 0;
			}

			var i = FragmentsList.SelectedItems.Count;
			foreach (var o in FragmentsList.SelectedItems.Cast<PreviewItem>().ToArray())
			{
				FragmentsList.Items.Remove(o);
				o.ArrowClicked -= PreviewItemOnArrowClicked;
				o.WantExit -= PreviewItemWantExit;
				o.OnContextMenu -= PreviewItemContextMenu;
				// h.Add re-subscribes h to the item's events and recalculates h's timestamps; the
				// position is then cleared and set again by h.UpdateTitle below.
				h.Add(o);
				o.FragmentPosition = null;
			}

			UpdateTitle();
			h.UpdateTitle();
			return i;
		}

		public void Move(FragmentHeader h, PreviewItem _item)
		{
			if (h == null || _item == null)
			{
				return;
			}

			var items = FragmentsList.Items.Cast<PreviewItem>().ToArray();
			foreach (var item in items)
			{
				if (item == _item)
				{
					FragmentsList.Items.Remove(item);
					item.ArrowClicked -= PreviewItemOnArrowClicked;
					item.WantExit -= PreviewItemWantExit;
					item.OnContextMenu -= PreviewItemContextMenu;
					h.Add(item);
					item.FragmentPosition = null;
				}
			}

			UpdateTitle();
			h.UpdateTitle();
		}

		public bool HasPreview
		{
			get
			{
				var list = FragmentsList.Items.OfType<PreviewItem>().ToList();
				// An empty list also counts as having previews.
				return list.All(item => item.HasPreview);
			}
		}

		void PreviewItemWantExit(PreviewItem sender)
		{
			FragmentsList.Items.Remove(sender);
			UpdateTitle();
			if (OnItemRemoved != null)
			{
				OnItemRemoved(this);
			}
		}

		private void PreviewItemContextMenu(PreviewItem sender)
		{
			if (OnContextMenu != null)
			{
				OnContextMenu(this, sender);
			}
		}

		public delegate void ItemRemoved(FragmentHeader sender);

		public delegate void HeaderSelectionChanged(FragmentHeader header, int count, ItemConfig cfg);

		public delegate void DlgContextMenu(FragmentHeader h, PreviewItem item);

		private void FragmentsList_MouseDown(object sender, MouseButtonEventArgs e)
		{
			FragmentsList.UnselectAll();
		}

		public void ArrangeFragmentsByTime()
		{
			// Timestamps need both date and time; without them, existing positions are left as
			// they are.
			if (!config.date_valid || !config.time_valid)
			{
				return;
			}

			var dt_start = config.date.Date + config.time;
			var previewsSoFar = true;

			// The start time grows by each item's FileDuration in list order, and only the leading
			// run of items with previews gets a position. Example: start 09:00, durations of 10
			// and 5 minutes, both with previews, give 09:00:00 and 09:10:00; once an item lacks a
			// preview, every later item gets null.
			foreach (var item in FragmentsList.Items.Cast<PreviewItem>())
			{
				if (previewsSoFar)
				{
					if (item.HasPreview)
					{
						item.CalculatedTimestamp = dt_start;
						item.FragmentPosition = dt_start.ToString("yyyy-MM-dd HH:mm:ss");
					}
					previewsSoFar = item.HasPreview;
					dt_start += item.FileDuration;
				}
				else
				{
					item.FragmentPosition = null;
				}
			}
		}
	}
}
