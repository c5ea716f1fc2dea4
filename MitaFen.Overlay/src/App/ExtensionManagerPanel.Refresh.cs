/*
 * Keeps the panel's list of extension instances in step with a catalog fetched through the
 * extensionRequest callback. It also duplicates the selected row, either by asking the host to
 * copy an extension instance or by cloning a widget definition in the local draft.
 * RefreshExtensionListAsync reuses existing ListBoxItems keyed by instance id, removes stale ones,
 * and inserts or moves rows in place after the rows without a DefinitionTag. The revision-based
 * refreshers record the revision they saw only after a successful read. RunGuardedAsync runs one
 * user action at a time through the busy flag and shows failures in the confirmation area or the
 * status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Host;
using Launcher;
using Localization;

using global::MitaFen.Extensions;

namespace App;

internal sealed partial class ExtensionManagerPanel : System.Windows.Controls.UserControl, System.IDisposable
{
	/// <summary>
	/// Refreshes first so the creatable check and the lookup see the current catalog, then asks the
	/// host for a copy under a unique name built from the original name. Throws
	/// InvalidOperationException if the instance is not creatable or the host reports failure.
	/// </summary>
	private async Task ReloadExtensionSelectionAsync(System.Guid id)
	{
		await RefreshExtensionListAsync();
		if (!IsExtensionCreatable(id))
		{
			throw new System.InvalidOperationException(Localizer.Translate(UiStrings.atI()));
		}
		// Single throws unless the refreshed catalog holds exactly one instance with this id.
		ExtensionInstance extensionInstance = extensionContents.Instances.Single((global::MitaFen.Extensions.ExtensionInstance item) => item.Id == id);
		string key = ExtensionListBuilder.GenerateUniqueKey(extensionInstance.Name + UiStrings.fN() + Localizer.Translate(UiStrings.atJ()), extensionInstance.ExtensionId, extensionInstance.TypeId, extensionContents);
		OperationResult response = await extensionRequest(UiStrings.atj(), JsonSerializer.Serialize(new ExtensionRequestPayload(extensionInstance.ExtensionId, UiStrings.Bx(), UiStrings.Bx(), key, false, false, id), MitaFen.ExtensionContracts.ExtensionJson.Options));
		if (!response.Ok)
		{
			throw new System.InvalidOperationException(response.Error);
		}
		// Refreshing again before selecting lets the created instance get a row that can then be
		// selected.
		await RefreshExtensionListAsync();
		using (global::System.Text.Json.JsonDocument jsonDocument = global::System.Text.Json.JsonDocument.Parse(response.Data))
		{
			// A reply without the id (one this build names otherwise) leaves the selection as it is.
			if (jsonDocument.RootElement.TryGetProperty(UiStrings.apJ(), out global::System.Text.Json.JsonElement created))
				SelectExtensionRow(created.GetGuid());
		}
	}

	/// <summary>
	/// Rows tagged with a DefinitionTag are copied through the host. Rows tagged with a non-empty
	/// Guid are widget definitions copied locally, and only while the draft holds fewer than 64
	/// definitions.
	/// </summary>
	private async Task DuplicateSelectedAsync()
	{
		if (list.SelectedItem is ListBoxItem selectedItem && selectedItem.Tag is DefinitionTag definitionTag)
		{
			await ReloadExtensionSelectionAsync(definitionTag.Id);
			return;
		}
		if ((list.SelectedItem as ListBoxItem)?.Tag is System.Guid guid && guid != System.Guid.Empty && draft.Definitions.Count < 64)
		{
			MitaFen.Core.WidgetDefinition widgetDefinition = draft.Definitions.FirstOrDefault((MitaFen.Core.WidgetDefinition item) => item.Id == guid);
			if (widgetDefinition != null)
			{
				MitaFen.Core.WidgetDefinition widgetDefinition2 = CloneViaJson(widgetDefinition);
				// A fresh id keeps the copy from sharing the source's identity.
				widgetDefinition2.Id = System.Guid.NewGuid();
				string n = widgetDefinition2.Name + UiStrings.fN() + Localizer.Translate(UiStrings.atJ());
				// Collisions are checked with ordinal comparison against every current name,
				// including the source's.
				HashSet<string> hashSet = draft.Definitions.Select((MitaFen.Core.WidgetDefinition item) => item.Name).ToHashSet(System.StringComparer.Ordinal);
				widgetDefinition2.Name = ExtensionListBuilder.TruncateKey(n, 80);
				// Numbering starts at 2 and counts up until the name is free. The base is cut to
				// 80 minus the suffix length, so a two-character suffix leaves 78 characters and
				// the name stays within 80.
				int i2 = 2;
				while (hashSet.Contains(widgetDefinition2.Name))
				{
					string text = UiStrings.fN() + i2;
					widgetDefinition2.Name = ExtensionListBuilder.TruncateKey(n, 80 - text.Length) + text;
					i2++;
				}
				// For this kind, the note pages also get new ids, so the copy's pages do not share
				// ids with the source's pages.
				if (widgetDefinition2.Kind == UiStrings.eq())
				{
					foreach (MitaFen.Core.WidgetNotePage current in widgetDefinition2.GetNotePages())
					{
						current.Id = System.Guid.NewGuid();
					}
				}
				draft.Definitions.Add(widgetDefinition2);
				RebuildList(draft.Definitions.Count, null);
			}
		}
	}

	/// <summary>
	/// Walks the visual tree depth-first in pre-order and yields each descendant of type T. The
	/// root itself is not tested. The walk is lazy, so the tree is read only as the caller
	/// enumerates.
	/// </summary>
	private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
	{
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			if (child is T match)
			{
				yield return match;
			}
			foreach (T descendant in FindDescendants<T>(child))
			{
				yield return descendant;
			}
		}
	}

	/// <summary>
	/// Does nothing when the panel is disposed or no request callback is set. Throws when the
	/// catalog request fails.
	/// </summary>
	private async Task RefreshExtensionListAsync()
	{
		if (disposed || extensionRequest == null)
		{
			return;
		}
		OperationResult obj = await extensionRequest(UiStrings.Cd(), JsonSerializer.Serialize(new CatalogRequestPayload(LocalizationManager.Current.Code), MitaFen.ExtensionContracts.ExtensionJson.Options));
		if (!obj.Ok)
		{
			throw new System.InvalidOperationException(obj.Error);
		}
		// The panel may have been disposed while the request was awaited, so it stops before
		// touching any controls.
		if (disposed)
		{
			return;
		}
		CatalogModel state = JsonSerializer.Deserialize<CatalogModel>(obj.Data, MitaFen.ExtensionContracts.ExtensionJson.Options);
		// The selected id is captured before the rows are rebuilt so the selection can be restored
		// afterwards.
		global::System.Guid? guid = ((list.SelectedItem as ListBoxItem)?.Tag as DefinitionTag)?.Id;
		extensionContents = state.Catalog;
		refreshing = true;
		// Rows without a DefinitionTag map to Guid.Empty. ToDictionary throws if two rows share a
		// key.
		Dictionary<global::System.Guid, ListBoxItem> existingRows = extensionRows.ToDictionary((ListBoxItem item) => item.Tag is DefinitionTag tag ? tag.Id : default(global::System.Guid));
		List<ListBoxItem> rows = new();
		// Every entry is built with a null status, an empty diagnostic and Selectable true, so the
		// ordering comes down to catalog order.
		var displayStates = state.Catalog.Instances
			.Select((MitaFen.Extensions.ExtensionInstance item, int index) => (Item: item, Status: (MitaFen.Extensions.ExtensionStatus)null, Diagnostic: "", Selectable: true, Index: index))
			.OrderBy((item) => item.Selectable)
			.ThenBy((item) => item.Index);
		foreach ((MitaFen.Extensions.ExtensionInstance Item, MitaFen.Extensions.ExtensionStatus Status, string Diagnostic, bool Selectable, int Index) extensionInstanceDisplayState in displayStates)
		{
			MitaFen.Extensions.ExtensionInstance extensionInstance = extensionInstanceDisplayState.Item;
			MitaFen.Extensions.ExtensionStatus status = extensionInstanceDisplayState.Status;
			string text = extensionInstanceDisplayState.Diagnostic;
			// With no status, the extension id is used as the display name.
			string name = status?.Name ?? extensionInstance.ExtensionId;
			if (!existingRows.TryGetValue(extensionInstance.Id, out var value))
			{
				value = new ListBoxItem
				{
					HorizontalContentAlignment = global::System.Windows.HorizontalAlignment.Stretch
				};
				global::System.Windows.Automation.AutomationProperties.SetAutomationId(value, UiStrings.HN() + extensionInstance.Id);
			}
			value.Tag = new DefinitionTag(extensionInstance.Id, extensionInstance.ExtensionId, name);
			string accessibilityStatus = name + ((text.Length <= 0) ? UiStrings.Bx() : (UiStrings.atK() + text));
			string richTooltipDescription = extensionInstance.Name + UiStrings.iB() + name + ((text.Length <= 0) ? UiStrings.Bx() : (UiStrings.iB() + text)) + ((status?.Error.Length > 0) ? (UiStrings.iB() + status.Error) : UiStrings.Bx());
			ApplyRowContent(value, extensionInstance.Name, accessibilityStatus, richTooltipDescription, (text.Length > 0) ? text : null);
			rows.Add(value);
		}
		// Catalog rows that have disappeared are collapsed if expanded, then removed. ToArray
		// snapshots the list before itemsSource changes.
		foreach (ListBoxItem item in extensionRows.Except(rows).ToArray())
		{
			if (expandedItem == item)
			{
				CollapseItem(item);
			}
			itemsSource.Remove(item);
		}
		// Extension rows follow every row without a DefinitionTag. For example, with 2 such rows,
		// row j belongs at index 2 + j. A new row is inserted there, clamped to the count, and an
		// existing row is moved only if it sits elsewhere.
		int num = itemsSource.Count((System.Windows.Controls.ListBoxItem item) => !(item.Tag is DefinitionTag));
		for (int j = 0; j < rows.Count; j++)
		{
			int num2 = num + j;
			int num3 = itemsSource.IndexOf(rows[j]);
			if (num3 < 0)
			{
				itemsSource.Insert(global::System.Math.Min(num2, itemsSource.Count), rows[j]);
			}
			else if (num3 != num2)
			{
				itemsSource.Move(num3, num2);
			}
		}
		extensionRows = rows.ToArray();
		if (guid.HasValue)
		{
			global::System.Guid value2 = guid.GetValueOrDefault();
			SelectExtensionRow(value2);
		}
		refreshing = false;
		// The editor is updated only if a selection existed before the refresh and an item is
		// expanded.
		if (guid.HasValue && expandedItem != null)
		{
			UpdateEditor();
		}
		UpdateButtonStates();
	}

	/// <summary>
	/// Remembers the dialog open at the start. Results are applied and the revision recorded only
	/// if that same dialog is still current, visible and enabled, so a dialog that was closed or
	/// replaced during loading is left alone.
	/// </summary>
	private async Task RefreshCreationOptionsAsync(long revision)
	{
		global::System.Windows.Window window = creationDialog;
		readingCreationOptions = true;
		try
		{
			ExtensionListItem[] creationOptions = await LoadCreationOptionsAsync();
			if (creationDialog == window && window != null && window.IsVisible && window.IsEnabled)
			{
				global::System.Action<ExtensionListItem[]> action = updateCreationOptions;
				action?.Invoke(creationOptions);
				observedCreationOptions = revision;
			}
		}
		catch (global::System.Exception ex)
		{
			status.Text = ex.Message;
		}
		finally
		{
			readingCreationOptions = false;
		}
	}

	private async Task RefreshExtensionsAsync(long revision)
	{
		readingExtensions = true;
		try
		{
			await RefreshExtensionListAsync();
			// Reached only on success, so a failed refresh leaves the earlier revision recorded.
			observedExtensions = revision;
		}
		catch (global::System.Exception ex)
		{
			status.Text = ex.Message;
		}
		finally
		{
			readingExtensions = false;
		}
	}

	/// <summary>
	/// Returns without running the action if another guarded action is in progress or the panel is
	/// disposed. The finally block clears busy, updates the summaries and restores focus whether or
	/// not the action threw.
	/// </summary>
	private async Task RunGuardedAsync(Func<Task> action)
	{
		if (busy || disposed)
		{
			return;
		}
		busy = true;
		UpdateButtonStates();
		try
		{
			await action();
		}
		catch (global::System.Exception ex)
		{
			// While a confirmation is showing, the error goes beside it instead of to the status
			// line.
			if (Confirming)
			{
				confirmationError.Text = ex.Message;
				confirmationError.Visibility = global::System.Windows.Visibility.Visible;
			}
			else
			{
				status.Text = ex.Message;
				status.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
			}
		}
		finally
		{
			busy = false;
			UpdateItemSummaries(false);
			RestoreFocus();
		}
	}
}
