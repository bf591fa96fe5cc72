using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Capture.DNET2;

namespace Capture.WPF3
{
	/// <summary>
	/// The WPF element that a captured element wraps.
	/// </summary>
	public class WPFElementInfo
	{
		public WPFElementInfo(FrameworkElement frameworkElement)
		{
			FrameworkElement = frameworkElement;
		}

		public FrameworkElement FrameworkElement { get; private set; }
	}

	/// <summary>
	/// A captured WPF element: its archetype (the kind of control the main application sees), a
	/// "Focused" property, and the adoption helpers that flatten template layers after collection.
	/// </summary>
	public class WPFElement : CaptureElement
	{
		protected WPFElementInfo elementInfo;
		readonly string archetype;

		public delegate void WPFElementActionFn(WPFElement e, WPFElement parent);

		public WPFElement(WPFElementInfo elementInfo, string archetype)
		{
			this.elementInfo = elementInfo;
			this.archetype = archetype;
		}

		public WPFElementInfo ElementInfo
		{
			get { return elementInfo; }
		}

		public string GetArchetype()
		{
			return archetype;
		}

		/// <summary>
		/// The main application sees a WPF element as its archetype.
		/// </summary>
		protected override string ElementType
		{
			get { return archetype; }
		}

		public List<WPFElement> ChildWPFElements
		{
			get { return ChildElements.Cast<WPFElement>().ToList(); }
		}

		public virtual bool IsFocused()
		{
			return elementInfo.FrameworkElement.IsFocused;
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			AddProperty("Focused", false, IsFocused());
			return NativeMethods.ERROR_SUCCESS;
		}

		protected virtual int DoPostCollectFiltering()
		{
			return NativeMethods.ERROR_SUCCESS;
		}

		/// <summary>
		/// Filters the children first, then this element.
		/// </summary>
		public int PostCollectFilter()
		{
			foreach (WPFElement child in ChildWPFElements)
			{
				int errorCode = child.PostCollectFilter();
				if (errorCode != NativeMethods.ERROR_SUCCESS)
				{
					return errorCode;
				}
			}
			return DoPostCollectFiltering();
		}

		/// <summary>
		/// The descendants, down to depth levels (-1: all), that match the predicate; fn, when
		/// given, runs on each of them with its parent.
		/// </summary>
		public List<WPFElement> ApplyToAllDescendantsByCriteria(WPFElementActionFn fn, Predicate<WPFElement> predicate, int depth)
		{
			List<WPFElement> matches = new List<WPFElement>();
			if (depth != 0)
			{
				foreach (WPFElement child in ChildWPFElements)
				{
					if (predicate(child))
					{
						matches.Add(child);
						if (fn != null)
						{
							fn(child, this);
						}
					}
					matches.AddRange(child.ApplyToAllDescendantsByCriteria(fn, predicate, depth - 1));
				}
			}
			return matches;
		}

		public void AdoptGrandChildrenOfAllChildrenByType(Type type)
		{
			AdoptGrandChildrenOfAllChildren(grandChild => type.IsInstanceOfType(grandChild));
		}

		public void AdoptGrandChildrenOfAllChildrenByName(string name)
		{
			AdoptGrandChildrenOfAllChildren(grandChild => grandChild.elementInfo.FrameworkElement.Name == name);
		}

		public void AdoptGrandChildrenOfAllChildrenByArchetype(string archetype)
		{
			AdoptGrandChildrenOfAllChildren(grandChild => grandChild.archetype == archetype);
		}

		/// <summary>
		/// Lifts each matching grandchild up from under its parent to this element.
		/// </summary>
		void AdoptGrandChildrenOfAllChildren(Predicate<WPFElement> matches)
		{
			foreach (WPFElement child in ChildWPFElements)
			{
				foreach (WPFElement grandChild in child.ChildWPFElements.Where(grandChild => matches(grandChild)))
				{
					child.ChildElements.Remove(grandChild);
					ChildElements.Add(grandChild);
				}
			}
		}

		/// <summary>
		/// Adds to itemsHosts each element under element (parent for element itself) that holds
		/// children of one of the item types.
		/// </summary>
		public static void FindItemsHosts(WPFElement element, WPFElement parent, Type[] itemTypes, List<WPFElement> itemsHosts)
		{
			if (itemTypes.Any(itemType => itemType.IsInstanceOfType(element)))
			{
				if (parent != null && !itemsHosts.Contains(parent))
				{
					itemsHosts.Add(parent);
				}
				return;
			}
			foreach (WPFElement child in element.ChildWPFElements)
			{
				FindItemsHosts(child, element, itemTypes, itemsHosts);
			}
		}

		/// <summary>
		/// Moves all children of the other element to this one.
		/// </summary>
		public void AdoptChildren(WPFElement other)
		{
			List<CaptureElement> adopted = other.ChildElements.ToList();
			other.ChildElements.Clear();
			ChildElements.AddRange(adopted);
		}
	}
}
