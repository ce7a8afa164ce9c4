using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;

namespace DorbeFen {

	public static class Wpf {

		/// <summary>
		/// The first match in the order given by GetDescendants wins; result is null when nothing
		/// matches.
		/// </summary>
		public static bool TryGetChildByName(this DependencyObject item, string name, out FrameworkElement result) {
			foreach (FrameworkElement child in item.GetDescendants<FrameworkElement>()) {
				if (child.Name == name) {
					result = child;
					return true;
				}
			}
			result = null;
			return false;
		}

		/// <summary>
		/// Finds all children of an object that are <see cref="FrameworkElement"/>, whose name match.
		/// </summary>
		/// <param name="item">Start searching from this item.</param>
		/// <param name="name">Name of <see cref="FrameworkElement"/> child items to
		/// include in the results.</param>
		/// <returns>Returns an enumerable of <see cref="FrameworkElement"/>s whose name match.</returns>
		public static IEnumerable<FrameworkElement> GetChildrenByName(
				this DependencyObject item, string name) {
			return item.GetChildFrameworkElements(c => c.Name == name);
		}

		/// <summary>
		/// Finds all children of an object that are <see cref="FrameworkElement"/>, whose type name match.
		/// </summary>
		/// <param name="items">Start searching from this item.</param>
		/// <param name="typeName">Name of type of <see cref="FrameworkElement"/> child items to
		/// include in the results.</param>
		/// <returns>Returns an enumerable of <see cref="FrameworkElement"/>s whose type name match.</returns>
		public static IEnumerable<FrameworkElement> GetChildrenByTypeName(
				this DependencyObject items, string typeName) {
			return items.GetChildFrameworkElements(item => item.GetType().Name == typeName);
		}

		/// <summary>
		/// Enumerates child <see cref="FrameworkElement"/>s of this <see cref="DependencyObject"/> 
		/// that match the given predicate.
		/// </summary>
		/// <param name="object">The object to enumerate descendents of.</param>
		/// <param name="predicate">Include child <see cref="FrameworkElement"/>s that match
		/// this predicate in the results.</param>
		/// <returns>The <see cref="FrameworkElement"/> child objects.</returns>
		public static IEnumerable<FrameworkElement> GetChildFrameworkElements(
				this DependencyObject @object, Func<FrameworkElement, bool> predicate) {
			// Filtering is lazy, so the tree is walked only when the result is enumerated, and
			// again each time it is enumerated.
			return @object.GetDescendants<FrameworkElement>().Where(predicate);
		}

		/// <summary>
		/// Allows for enumeration of all of the children of the provided <see cref="DependencyObject"/> of the
		/// type specified by the <typeparamref name="T"/> type argument. It returns all of the children of the passed
		/// Dependency Object traversing the tree recursively in post order.
		/// </summary>
		/// <typeparam name="T">The type of children to return.</typeparam>
		/// <param name="object">The parent DependencyObject.</param>
		/// <returns>IEnumerable.</returns>
		public static IEnumerable<T> GetDescendants<T>(this DependencyObject @object) where T : class {
			return @object.FindDescendants<T>();
		}

		/// <summary>
		/// Returns the visual parent or logical parent on failure.
		/// </summary>
		/// <param name="sourceElement">Source element.</param>
		/// <returns>Parent otherwise null.</returns>
		/// <remarks>http://www.codeproject.com/Tips/80262/Get-the-Parent-of-a-WPF-Element
		/// http://stackoverflow.com/questions/1093605/cannot-find-source-for-binding-with-reference-to-static-resource
		/// </remarks>
		public static DependencyObject GetVisualOrLogicalParent(this DependencyObject sourceElement) =>
				sourceElement is Visual
					? VisualTreeHelper.GetParent(sourceElement) ?? LogicalTreeHelper.GetParent(sourceElement)
					: LogicalTreeHelper.GetParent(sourceElement);

		/// <summary>
		/// Collapses the <see cref="FrameworkElement.Height"/> proeprty by setting it to 0, or if
		/// <paramref name="collapse"/> is false, clears any current value for the height property.
		/// </summary>
		/// <param name="element">Element to set collapsed value for.</param>
		/// <param name="collapse">Collapses the element by setting its height to 0, or clear the height property.</param>
		public static void CollapseHeight(this FrameworkElement element, bool collapse) {
			// The height is only written when it differs, which avoids raising a property change
			// for a value that is already 0.
			if (collapse && element.Height != 0) {
				element.Height = 0;
			} else if (!collapse) {
				// ClearValue drops the local value, so a style or inherited value applies again
				// instead of a fixed height.
				element.ClearValue(FrameworkElement.HeightProperty);
			}
		}

		/// <summary>
		/// Collapses (or uncollapses) the <see cref="UIElement.Visibility"/> property by setting it to
		/// <see cref="Visibility.Collapsed"/>, or if <paramref name="collapse"/> is false, clears
		/// any current value for the <see cref="UIElement.VisibilityProperty"/> property.
		/// </summary>
		/// <param name="element">Element to set collapsed value for.</param>
		/// <param name="collapse">Collapses the element by setting its visibility to collapsed, or clear the visibility property.</param>
		public static void CollapseVisibility(this FrameworkElement element, bool collapse) {
			if (collapse && element.Visibility != Visibility.Collapsed) {
				element.Visibility = Visibility.Collapsed;
			} else if (!collapse) {
				element.ClearValue(UIElement.VisibilityProperty);
			}
		}

		/// <summary>
		/// Collapses the <see cref="FrameworkElement.Width"/> property by setting it to 0.  Or
		/// clears it when <paramref name="collapse"/> is false.
		/// </summary>
		/// <param name="element">Element to set collapsed value for.</param>
		/// <param name="collapse">Collapses the element by setting its width to 0, or clear the width property.</param>
		public static void CollapseWidth(this FrameworkElement element, bool collapse) {
			// Unlike the height and visibility variants, the width is set to 0 even when it is
			// already 0.
			if (collapse) {
				element.Width = 0;
			} else {
				element.ClearValue(FrameworkElement.WidthProperty);
			}
		}

		/// <summary>
		/// Convenience method for loading up a <see cref="ResourceDictionary"/> file using
		/// the given <paramref name="xamlName"/> and getting the corresponding 
		/// <see cref="ResourceDictionary"/>.
		/// </summary>
		/// <param name="xamlName">XAML filename without the .xaml extension, but with
		/// a relative path from the Resources folder.</param>
		/// <returns>Returns the loaded <see cref="ResourceDictionary"/>, or throws an exception
		/// if it could not be found or loaded.</returns>
		public static ResourceDictionary GetWpfResourceDictionary(this string xamlName) {
			// The pack URI is relative to the DorbeFen assembly, so xamlName must match the
			// resource path compiled into it, for example "Themes/Dark.xaml".
			Uri uri = new("DorbeFen;component/" + xamlName, UriKind.Relative);
			// The cast throws if the loaded component is not a ResourceDictionary, before the null
			// check is reached.
			return (ResourceDictionary)Application.LoadComponent(uri)
				   ?? throw new InvalidOperationException("Resource dictionary " + xamlName +
														  " not found in the assembly resources");
		}

		/// <summary>
		/// Adds a <see cref="ResourceDictionary"/> to the <see cref="Application"/> global resources.
		/// </summary>
		/// <param name="dictionary">Dictionary to add to the resources.</param>
		/// <returns>The dictionary.</returns>
		public static ResourceDictionary AddToWpfApplicationResources(this ResourceDictionary dictionary) {
			var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
			// Checking Contains first keeps repeated calls from merging the same dictionary more
			// than once.
			if (!mergedDictionaries.Contains(dictionary)) {
				mergedDictionaries.Add(dictionary);
			}
			return dictionary;
		}

		/// <summary>
		/// Removes a <see cref="ResourceDictionary"/> from the <see cref="Application"/> global resources.
		/// </summary>
		/// <param name="dictionary">Dictionary to remove from the resources.</param>
		public static void RemoveFromWpfResources(this ResourceDictionary dictionary) {
			Application.Current.Resources.MergedDictionaries.Remove(dictionary);
		}

		/// <summary>
		/// Gets the bounds of the given framework element in units of DIPs (NOT physical pixels) relative to the screen.
		/// </summary>
		/// <param name="element">Element to get the bounds of.</param>
		/// <returns>The bounds in DIPs (not pixels) relative to the screen.</returns>
		/// <remarks>
		/// <para>https://docs.microsoft.com/en-us/windows/win32/learnwin32/dpi-and-device-independent-pixels</para>
		/// <para>https://blogs.msdn.microsoft.com/jaimer/2009/06/28/frameworkproperty-okay-and-how-did-you-get-pos-and-size-on-the-physical-pixels-level-exactly/</para>
		/// </remarks>
		public static Rect GetScreenBoundsInDips(this FrameworkElement element) {
			// TransformFromDevice turns physical pixels into DIPs; at 150% scaling, a point at 300
			// pixels becomes 200 DIPs. With no presentation source, the identity matrix leaves the
			// pixels unchanged.
			Matrix deviceTransform = PresentationSource.FromVisual(element)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
			// The corners are measured after transformation, so the rect covers the element's
			// screen area and ignores any render transform on its size.
			return new Rect(deviceTransform.Transform(element.PointToScreen(new Point(0, 0))),
							deviceTransform.Transform(element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight))));
		}

		/// <summary>
		/// Places the window at the horizontal center of the bounds of <paramref name="owner"/>, at its top
		/// bound plus <paramref name="topOffset"/>.
		/// </summary>
		/// <remarks>
		/// The <see cref="Window.WindowStartupLocation"/>, <see cref="Window.Left"/> and <see cref="Window.Top"/> properties will be modified.
		/// </remarks>
		/// <param name="window">Window to place at the top center of <paramref name="owner"/>.</param>
		/// <param name="owner">Owner element to place the window relative to.</param>
		/// <param name="topOffset">Margin from the top of the element bounds to place the window.</param>
		public static void PlaceAtTopCenterOf(this Window window, FrameworkElement owner, double topOffset) {
			Rect screenBounds = owner.GetScreenBoundsInDips();
			// Manual must be set, otherwise WindowStartupLocation overrides Left and Top when the
			// window is shown.
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			// The window's Width is used, not ActualWidth, so it must be set explicitly. For
			// example, owner bounds 100..900 and a width of 400 give Left = 100 + (800 - 400) / 2
			// = 300.
			window.Left = screenBounds.Left + (screenBounds.Width - window.Width) / 2;
			window.Top = screenBounds.Top + topOffset;
		}

		/// <summary>
		/// Registers an handler to close <paramref name="window"/> when the user clicks outside of
		/// <paramref name="content"/>.
		/// Inspired by https://stackoverflow.com/a/4892648
		/// </summary>
		/// <param name="window">Window to close when clicking outside of <paramref name="content"/>.</param>
		/// <param name="content">Window content where a click cannot close the <paramref name="window"/>.</param>
		/// <param name="close">Invoked to close the <paramref name="window"/>.</param>
		public static void CloseOnClickOutside(this Window window, UIElement content, Action close) {
			// Capture is retried on render and on activation, because capture only works once the
			// window is visible and active.
			window.ContentRendered += (_, _) => Capture();
			window.Activated += (_, _) => Capture();
			window.LostMouseCapture += (_, args) => {
				if (Mouse.Captured == null) {
					// Capture is queued at Input priority instead of being taken inside
					// LostMouseCapture, so it is only retaken after whatever released it has
					// finished.
					window.Dispatcher.BeginInvoke(new Action(Capture), DispatcherPriority.Input);
				}
			}; // https://stackoverflow.com/a/15488286
			window.PreviewMouseDown += (_, args) => {
				// A null hit test means the click landed outside content. Marking the event
				// handled keeps it from reaching the window before close runs.
				if (content.InputHitTest(args.GetPosition(content)) == null) {
					args.Handled = true;
					close();
				}
			};

			void Capture() {
				if (window.IsVisible && window.IsActive && Mouse.Captured == null) {
					// SubTree capture sends clicks outside the window to it, so PreviewMouseDown
					// sees them, while child elements still receive their own input.
					Mouse.Capture(window, CaptureMode.SubTree);
				}
			}
		}

		/// <summary>
		/// Measures how much space this <see cref="UIElement"/> would desire for an infinite available height.
		/// </summary>
		/// <param name="element">Element to measure.</param>
		/// <returns>How much height the element desires.</returns>
		public static double MeasureDesiredHeight(this UIElement element) {
			// Measuring with infinite space gives the natural height; the element's layout is
			// measured again on the next layout pass.
			element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return element.DesiredSize.Height;
		}

		/// <summary>
		/// Sets the top-left position of the element in the canvas.
		/// </summary>
		/// <param name="element">Element to set the position of.</param>
		/// <param name="left">Left position of the element.</param>
		/// <param name="top">Top position of the element.</param>
		public static T AtCanvasPosition<T>(this T element, double left, double top) where T : UIElement {
			Canvas.SetLeft(element, left);
			Canvas.SetTop(element, top);
			return element;
		}

		/// <summary>
		/// Registers an action to be run.<br/>
		/// When it's invoked while the timer is not running, it'll start the timer without running the action.<br/>
		/// When it's invoked while the timer is already running, it'll reset the timer to start the full interval.<br/>
		/// When the <paramref name="interval"/> has elapsed, the action will run.<br/>
		/// In practice, the action will always run after <paramref name="interval"/>.
		/// </summary>
		/// <param name="action">Action to run.</param>
		/// <param name="interval">Interval of time before running the action.</param>
		/// <returns>Action to run instead of the original action.</returns>
		public static Action Throttle(this Action action, TimeSpan interval) {
			// DispatcherTimer ticks on the dispatcher thread that created it, so the throttled
			// action must be created and invoked on the UI thread.
			DispatcherTimer timer = new() { Interval = interval };
			timer.Tick += (s, e) => {
				timer.Stop();
				action();
			};
			return () => {
				// Stop then Start restarts the full interval, so a burst of calls runs the action
				// once, an interval after the last call.
				timer.Stop();
				timer.Start();
			};
		}

	}

}
