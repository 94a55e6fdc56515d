/*
 * Accepts items dropped onto an iOS view as copies, keeps the paths of those whose file extension
 * is .csv, and passes that list to the Content callback. Each item loads asynchronously, so a
 * lock-guarded shared list and countdown decide which load callback hands the list over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanreviaLogHandler;
using CommunityToolkit.Maui.Core;
using Foundation;
using ObjCRuntime;
using UIKit;
using UniformTypeIdentifiers;
using UTTypes = UniformTypeIdentifiers.UTTypes;

internal class DropInteractionDelegate : UIDropInteractionDelegate
{
	/// <summary>
	/// When left null, PerformDrop returns before loading anything.
	/// </summary>
	public Func<List<string>, Task> Content { get; init; } = null!;

	public override UIDropProposal SessionDidUpdate(UIDropInteraction interaction, IUIDropSession session)
	{
		// Indicate that the drag operation is allowed to copy files.
		return new UIDropProposal(UIDropOperation.Copy);
	}

	public override void PerformDrop(UIDropInteraction interaction, IUIDropSession session)
	{
		var location = session.LocationInView(interaction.View);
		System.Diagnostics.Debug.WriteLine($"PerformDrop {location.X}-{location.Y}");

		if (Content is null)
		{
			return;
		}

		var filePaths = new List<string>();
		// Counts down once per load callback, even for failed or non-URL items. For example, three
		// items give 2, 1, then 0, and only that final callback passes the list on.
		var itemsToProcess = session.Items.Length;

		foreach (var dropItem in session.Items)
		{
			try
			{
				dropItem.ItemProvider.LoadItem(UTTypes.Item.Identifier, null, async (data, error) =>
				{
					var isLastItem = false;
					var allowedExtensions = new List<string> { ".csv" };

					if (data is NSUrl url && !string.IsNullOrEmpty(url.Path))
					{
						lock (filePaths)
						{
							// Lowercasing lets ".CSV" match too.
							var extension = Path.GetExtension(url.Path).ToLower();
							if (allowedExtensions.Contains(extension))
							{
								filePaths.Add(url.Path);
							}
						}
					}

					lock (filePaths)
					{
						if (--itemsToProcess is 0)
						{
							isLastItem = true;
						}
					}

					if (isLastItem)
					{
						// This is the last item, pass data to MAUI.
						await Content?.Invoke(filePaths);
					}
				});
			}
			catch (Exception e)
			{
				LogHandler.LogError(e);
			}
		}
	}
}
