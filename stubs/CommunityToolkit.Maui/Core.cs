// Stand-in for CommunityToolkit.Maui (not served by any registry here): the Core namespaces the app imports.
using System.Collections.ObjectModel;

namespace CommunityToolkit.Maui.Core.Extensions
{
	public static class ObservableCollectionExtensions
	{
		/// <summary>Copies the sequence into a new ObservableCollection.</summary>
		public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) =>
			new(source ?? throw new ArgumentNullException(nameof(source)));
	}
}

// The app imports these namespaces but uses nothing from them; internal markers only make them exist
// (internal, so nothing here can clash with the app's own type names).
namespace CommunityToolkit.Maui.Core
{
	internal static class NamespaceMarker { }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
	internal static class NamespaceMarker { }
}
