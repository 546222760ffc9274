/*
 * Tears down an AppKit view tree and releases the native objects it holds. DisposeEx does
 * type-specific cleanup first, collecting data sources, images and extra views to dispose. It then
 * stops layer animations, detaches the view, and removes and disposes its constraints. Next it
 * disposes the collected objects and recurses through the collected views and the subviews. Last
 * it disposes the view itself. RemoveAndDisposeChildSubViews applies the same teardown to each
 * child while keeping the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Darwin;
using AppKit;
using CoreAnimation;
using Foundation;

public static class DisposeUtils
{
	/// <summary>
	/// A zero Handle is treated as an already disposed native view.
	/// </summary>
	static public bool IsDisposedOrNull(NSView view)
	{
		if (view == null) return true;
		if (view.Handle == IntPtr.Zero) return true;
		return false;
	}

	static public void DisposeEx(NSView view)
	{
		if (IsDisposedOrNull(view)) return;

		try
		{
			Boolean fire = true;

			var subViews = new List<NSView>();

			var disposables = new List<IDisposable>();

			switch (view)
			{
				case NSTableView tableView:
					if (tableView.DataSource != null)
					{
						// The cast throws if the data source is not IDisposable; the catch below
						// then logs the error and skips the rest of the teardown.
						disposables.Add((IDisposable)tableView.DataSource);
					}

					subViews.AddRange(tableView.AccessibilityVisibleCells?.Cast<NSView>().ToArray() ?? Array.Empty<NSView>());
					break;
				case NSCollectionView colView:
					// Collection views are detached from their data source and delegates but never
					// disposed here.
					fire = false;
					if (colView.DataSource != null)
					{
						disposables.Add((IDisposable)colView.DataSource);
					}

					if (!IsDisposedOrNull(colView.BackgroundView))
					{
						subViews.Add(colView.BackgroundView);
					}

					colView.DataSource = null;
					colView.Delegate = null;
					colView.DataSource = null;
					colView.WeakDelegate = null;

					break;
				case NSImageView imageView:
					if (imageView.Image == null)
					{
						break;
					}

					disposables.Add(imageView.Image);
					imageView.Image = null;

					break;

				case NSScrollView:
					break;
                default:
                    break;
            }
			if (view.Layer != null)
			{
				view.Layer.RemoveAllAnimations();
			}

			if (view.Superview != null)
			{
				view.RemoveFromSuperview();
			}

			var originalConstraints = view.Constraints;

			// Constraints are removed and disposed only if none of them already has a zero handle.
			if (originalConstraints != null && originalConstraints.Length > 0 && !originalConstraints.Any(c => c.Handle == IntPtr.Zero))
			{
				view.RemoveConstraints(originalConstraints);

				Array.ForEach(originalConstraints, constraint => constraint.Dispose());
			}

			disposables.ForEach(otherDisposable => otherDisposable.Dispose());

			subViews.ForEach(otherView => DisposeEx(otherView));

			var childViews = view.Subviews;

			if (childViews != null)
			{
				Array.ForEach(childViews, subView => DisposeEx(subView));
			}

			// Views implementing IEPView get SpecialDispose instead of the plain Dispose.
			if (view is EPView.IEPView epView)
			{
				epView.SpecialDispose();
			}
			else if (fire)
			{
				DisposeImplementation(view);
			}
		}
		catch (Exception ex)
		{
			string logMsg = ex.Message;

			int logErr = SystemLog.Default.Log(logMsg);
		}
	}

	/// <summary>
	/// Returns false without doing anything when the view is null or already disposed.
	/// </summary>
	static bool DisposeImplementation(NSView view)
	{
        if (IsDisposedOrNull(view)) return false;

        view.Dispose();

        return true;
	}

	/// <summary>
	/// Only the children are removed and disposed; the parent view stays alive.
	/// </summary>
	static public void RemoveAndDisposeChildSubViews(NSView view)
	{
		if (view == null) return;
		if (view.Handle == IntPtr.Zero) return;

		if (view.Subviews == null) return;

		var subViews = view.Subviews;
		Array.ForEach(subViews, subView =>
		{
			subView.RemoveFromSuperview();

			DisposeEx(subView);
		});
	}
}
