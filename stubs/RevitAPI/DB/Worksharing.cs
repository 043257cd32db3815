// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): element ownership in a shared model, kept in memory.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class WorksharingTooltipInfo
    {
        public string Owner { get; internal set; } = "";
        public string LastChangedBy { get; internal set; } = "";
    }

    public static class WorksharingUtils
    {
        private static readonly ConditionalWeakTable<Document, Dictionary<long, string>> Owners = new ConditionalWeakTable<Document, Dictionary<long, string>>();

        // Marks an element as borrowed by a user (how a test models another user's checkout).
        public static void SetOwner(Document document, ElementId elementId, string owner) => Owners.GetOrCreateValue(document)[elementId.Value] = owner;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            string owner = OwnerOf(document, elementId);
            if (string.IsNullOrEmpty(owner)) return CheckoutStatus.NotOwned;
            return owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) =>
            new WorksharingTooltipInfo { Owner = OwnerOf(document, elementId) ?? "" };

        // Takes every element no other user owns; returns the ids now owned by the current user.
        public static ISet<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            var result = new HashSet<ElementId>();
            foreach (var id in elementsToCheckout)
            {
                if (GetCheckoutStatus(document, id) == CheckoutStatus.OwnedByOtherUser) continue;
                SetOwner(document, id, document.Application.Username);
                result.Add(id);
            }
            return result;
        }

        private static string OwnerOf(Document document, ElementId id) =>
            Owners.TryGetValue(document, out var map) && map.TryGetValue(id.Value, out var o) ? o : null;
    }
}

// Namespaces the add-in imports without using a type from them; one small type each lets them resolve.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
