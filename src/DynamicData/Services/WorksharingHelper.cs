/*
 * Prepares Revit elements for editing in a workshared model: it checks who owns each element,
 * requests ownership of the unowned ones in one batch call, and reports each outcome in a summary.
 * CheckoutElementsForImport makes three passes. The first checks each element's status and also
 * queues unowned types of grouped elements. The second runs the batch checkout and records
 * failures only for ids the caller passed. The third scans grouped elements for editable instance
 * parameters whose values cannot vary by group instance. The private helpers map parameters by id
 * string and build display names that include element ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace LanvoRo.DynamicData.Services
{
    /// <summary>Helper class for managing worksharing checkout operations.</summary>
    public static class WorksharingHelper
    {
        /// <summary>Detailed result for a single element checkout attempt.</summary>
        public class ElementCheckoutResult
        {
            public ElementId ElementId { get; set; }
            public string ElementName { get; set; }
            public string CategoryName { get; set; }
            public CheckoutStatus Status { get; set; }
            public string OwnerName { get; set; }
            public bool CheckoutSucceeded { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>Summary of checkout operation results.</summary>
        public class CheckoutSummary
        {
            public List<ElementCheckoutResult> FailedElements { get; set; } = new List<ElementCheckoutResult>();
            public List<ElementCheckoutResult> AllResults { get; set; } = new List<ElementCheckoutResult>();
            public bool IsWorkshared { get; set; }
            /// <summary>
            /// Overwritten after de-duplication, so it ends up counting distinct ids.
            /// </summary>
            public int TotalElements { get; set; }
            public int AlreadyOwned { get; set; }
            public int SuccessfulCheckouts { get; set; }
            public int FailedCheckouts { get; set; }
            public int InvalidElements { get; set; }
            /// <summary>
            /// AllFailed is true whenever nothing was checked out or already owned. That includes
            /// an empty input list, where both counters stay 0 and CanProceed is therefore false.
            /// </summary>
            public bool HasErrors => FailedCheckouts > 0 || InvalidElements > 0;
            public bool AllFailed => SuccessfulCheckouts == 0 && AlreadyOwned == 0;
            public bool CanProceed => !AllFailed;
            /// <summary>
            /// Each warning text appears once, because the warnings are collected in a set before
            /// being copied here.
            /// </summary>
            public List<string> GroupParameterWarnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// Walks the distinct ids once and reports progress for each with a 1-based index. Each id
        /// goes into a counter: InvalidElements when no element is found, AlreadyOwned when the
        /// model is not workshared or the current user owns it, and FailedCheckouts when another
        /// user owns it or reading its status throws. Otherwise it is queued, and the batch result
        /// decides between SuccessfulCheckouts and FailedCheckouts. progressCallback and
        /// paramDescriptors may be null.
        /// </summary>
        public static CheckoutSummary CheckoutElementsForImport(Document doc, List<ElementId> allElementIds, Action<int, int, string> progressCallback, List<ParameterDescriptor> paramDescriptors = null)
        {
            var summary = new CheckoutSummary
            {
                IsWorkshared = doc.IsWorkshared,
                TotalElements = allElementIds.Count
            };

            // Remove duplicates
            var uniqueIds = new HashSet<ElementId>(allElementIds).ToList();
            // Progress totals and counters use distinct ids, so ids [5, 5, 7] give TotalElements
            // 2.
            summary.TotalElements = uniqueIds.Count;

            var idsToCheckout = new List<ElementId>();
            // Records type ids already examined, so a type shared by many grouped instances is
            // queried only once.
            var processedTypes = new HashSet<ElementId>();
            
            for (int i = 0; i < uniqueIds.Count; i++)
            {
                var elementId = uniqueIds[i];
                var element = doc.GetElement(elementId);
                
                // An id that resolves to no element is counted as invalid rather than as a failed
                // checkout, and its progress message says it was not found.
                if (element == null)
                {
                    summary.InvalidElements++;
                    summary.FailedElements.Add(new ElementCheckoutResult
                    {
                        ElementId = elementId,
                        ElementName = $"ID: {GetElementIdValue(elementId)}",
                        CategoryName = "—",
                        Status = CheckoutStatus.NotOwned,
                        CheckoutSucceeded = false,
                        ErrorMessage = "Element not found in document"
                    });
                    progressCallback?.Invoke(i + 1, uniqueIds.Count, $"ID: {GetElementIdValue(elementId)} (not found)");
                    continue;
                }

                string elementName = GetElementDisplayName(element);
                string categoryName = element.Category?.Name ?? "—";
                
                // Add model group dependencies (types used by instances)
                if (element.GroupId != ElementId.InvalidElementId && doc.IsWorkshared)
                {
                    // For a grouped element in a workshared model, its type is queued when nobody
                    // owns it. Any error reading the type's status is swallowed, so the element
                    // itself is still processed.
                    ElementId typeId = element.GetTypeId();
                    if (typeId != ElementId.InvalidElementId && !processedTypes.Contains(typeId))
                    {
                        processedTypes.Add(typeId);
                        try
                        {
                            var typeStatus = WorksharingUtils.GetCheckoutStatus(doc, typeId);
                            if (typeStatus == CheckoutStatus.NotOwned)
                            {
                                idsToCheckout.Add(typeId);
                            }
                        }
                        catch { }
                    }
                }
                
                // A model without worksharing has no ownership to obtain, so every found element
                // counts as already owned and nothing is queued.
                if (!doc.IsWorkshared)
                {
                    summary.AlreadyOwned++;
                    progressCallback?.Invoke(i + 1, uniqueIds.Count, elementName);
                    continue;
                }

                try
                {
                    CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, elementId);

                    switch (status)
                    {
                        case CheckoutStatus.OwnedByCurrentUser:
                            summary.AlreadyOwned++;
                            break;

                        case CheckoutStatus.OwnedByOtherUser:
                            string ownerName = "Unknown";
                            try
                            {
                                // The owner falls back to the last editor when Owner is blank, and
                                // stays 'Unknown' if the tooltip query throws.
                                var tooltipInfo = WorksharingUtils.GetWorksharingTooltipInfo(doc, elementId);
                                ownerName = tooltipInfo.Owner;
                                if (string.IsNullOrWhiteSpace(ownerName))
                                    ownerName = tooltipInfo.LastChangedBy;
                            }
                            catch { }
                            
                            summary.FailedCheckouts++;
                            summary.FailedElements.Add(new ElementCheckoutResult
                            {
                                ElementId = elementId,
                                ElementName = elementName,
                                CategoryName = categoryName,
                                Status = status,
                                OwnerName = ownerName,
                                CheckoutSucceeded = false,
                                ErrorMessage = $"Owned by: {ownerName}"
                            });
                            break;

                        // Every status other than the two owned cases is queued for the batch
                        // checkout.
                        case CheckoutStatus.NotOwned:
                        default:
                            idsToCheckout.Add(elementId);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A status query that throws is recorded as a failure with the exception
                    // message, and the loop moves on to the next id.
                    summary.FailedCheckouts++;
                    summary.FailedElements.Add(new ElementCheckoutResult
                    {
                        ElementId = elementId,
                        ElementName = elementName,
                        CategoryName = categoryName,
                        Status = CheckoutStatus.NotOwned,
                        CheckoutSucceeded = false,
                        ErrorMessage = ex.Message
                    });
                }

                // Reached after every status outcome, including the caught exception, so each id
                // reports progress exactly once.
                progressCallback?.Invoke(i + 1, uniqueIds.Count, elementName);
            }

            // Batch checkout ownership. A type id queued for a grouped element may also be one the
            // caller passed, so each id is requested and counted once.
            idsToCheckout = idsToCheckout.Distinct().ToList();
            if (idsToCheckout.Count > 0)
            {
                try
                {
                    // CheckoutElements returns the ids it obtained. A requested id missing from
                    // that result is recorded as owned by another user.
                    var checkedOutIds = WorksharingUtils.CheckoutElements(doc, idsToCheckout);
                    var checkedOutSet = new HashSet<ElementId>(checkedOutIds);
                    var requestedSet = new HashSet<ElementId>(uniqueIds);

                    foreach (var elId in idsToCheckout)
                    {
                        // Type ids queued only as group dependencies are still checked out, but
                        // they are neither counted nor reported. Only ids the caller passed affect
                        // the summary.
                        if (requestedSet.Contains(elId))
                        {
                            if (checkedOutSet.Contains(elId))
                            {
                                summary.SuccessfulCheckouts++;
                            }
                            else
                            {
                                var element = doc.GetElement(elId);
                                string elementName = element != null ? GetElementDisplayName(element) : $"ID: {GetElementIdValue(elId)}";
                                string categoryName = element?.Category?.Name ?? "—";
                                string ownerName = "Unknown";
                                
                                try
                                {
                                    var tooltipInfo = WorksharingUtils.GetWorksharingTooltipInfo(doc, elId);
                                    ownerName = tooltipInfo.Owner;
                                    if (string.IsNullOrWhiteSpace(ownerName))
                                        ownerName = tooltipInfo.LastChangedBy;
                                }
                                catch { }

                                summary.FailedCheckouts++;
                                summary.FailedElements.Add(new ElementCheckoutResult
                                {
                                    ElementId = elId,
                                    ElementName = elementName,
                                    CategoryName = categoryName,
                                    Status = CheckoutStatus.OwnedByOtherUser,
                                    OwnerName = ownerName,
                                    CheckoutSucceeded = false,
                                    ErrorMessage = $"Checkout failed. Owner: {ownerName}"
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When the batch call throws, every caller id in the batch is recorded as
                    // failed with the same message, and none counts as successful.
                    var requestedSet = new HashSet<ElementId>(uniqueIds);
                    foreach (var elId in idsToCheckout)
                    {
                        if (requestedSet.Contains(elId))
                        {
                            var element = doc.GetElement(elId);
                            summary.FailedCheckouts++;
                            summary.FailedElements.Add(new ElementCheckoutResult
                            {
                                ElementId = elId,
                                ElementName = element != null ? GetElementDisplayName(element) : $"ID: {GetElementIdValue(elId)}",
                                CategoryName = element?.Category?.Name ?? "—",
                                Status = CheckoutStatus.NotOwned,
                                CheckoutSucceeded = false,
                                ErrorMessage = $"Batch checkout error: {ex.Message}"
                            });
                        }
                    }
                }
            }

            // Check for group instance parameters that will be blocked
            var groupParamIssues = new HashSet<string>();
            // Runs for every found grouped element, whatever its checkout outcome, including
            // elements that failed above.
            foreach (var elementId in uniqueIds)
            {
                var element = doc.GetElement(elementId);
                if (element == null) continue;
                if (element.GroupId == ElementId.InvalidElementId) continue;

                // Best-effort: cache type parameters per host element when it is a group instance.
                ElementType hostType = null;
                // A failed lookup or a non-type result leaves hostType null, which
                // BuildParameterMap turns into an empty map.
                try { hostType = doc.GetElement(element.GetTypeId()) as ElementType; } catch { hostType = null; }

                var instanceParamsById = BuildParameterMap(element.Parameters);
                var typeParamsById = BuildParameterMap(hostType?.Parameters);

                // If we have parameter descriptors, only check the ones being exported
                if (paramDescriptors != null && paramDescriptors.Count > 0)
                {
                    // Each descriptor is matched by parameter id string, looking at instance
                    // parameters first and then the element's type. Unmodifiable, missing,
                    // read-only and type parameters are skipped. A warning therefore names only an
                    // editable instance parameter whose internal definition does not vary across
                    // groups.
                    foreach (var descriptor in paramDescriptors)
                    {
                        if (string.Equals(descriptor.CanModify, "Unmodifiable", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var param = GetParameterById(instanceParamsById, typeParamsById, descriptor.ParameterId);
                        if (param == null)
                            continue;

                        if (param.IsReadOnly)
                            continue;

                        if (param.Element is ElementType)
                            continue; // type params are excluded anyway

                        if (param.Definition is InternalDefinition def && !def.VariesAcrossGroups)
                        {
                            // The descriptor's name is preferred for the label, and the definition
                            // name is used when it is blank.
                            string label = !string.IsNullOrWhiteSpace(descriptor.Name)
                                ? descriptor.Name
                                : param.Definition.Name;

                            string reason = "Instance parameter \u2014 'Values can vary by group instance' is OFF";
                            string warning = label + " \u2014 " + reason;
                            groupParamIssues.Add(warning);
                        }
                    }
                    // When descriptors are given, the full scan below is skipped for this element.
                    continue;
                }

                // Fallback: check all parameters of the element
                foreach (Parameter param in element.Parameters)
                {
                    // Without descriptors, only the element's own parameters are walked, so type
                    // parameters never appear here.
                    if (param == null) continue;
                    if (param.IsReadOnly) continue;
                    if (param.Definition is InternalDefinition paramDef && !paramDef.VariesAcrossGroups)
                    {
                        string paramName = param.Definition.Name;
                        string reason = "Instance parameter \u2014 'Values can vary by group instance' is OFF";
                        string warning = paramName + " \u2014 " + reason;
                        // Warnings are keyed by their text, so the same parameter on many grouped
                        // elements produces a single warning.
                        groupParamIssues.Add(warning);
                    }
                }
            }
            summary.GroupParameterWarnings = new List<string>(groupParamIssues);

            return summary;
        }

        /// <summary>
        /// Keys each parameter by the numeric value of its id written as a string. When two
        /// parameters share an id, the first one seen is kept, and a null set yields an empty map.
        /// </summary>
        private static Dictionary<string, Parameter> BuildParameterMap(ParameterSet parameterSet)
        {
            var map = new Dictionary<string, Parameter>();
            if (parameterSet == null) return map;

            foreach (Parameter parameter in parameterSet)
            {
                string id = GetParameterIdString(parameter);
                if (!map.ContainsKey(id))
                    map.Add(id, parameter);
            }

            return map;
        }

        /// <summary>
        /// An instance parameter wins over a type parameter with the same id. A blank id or no
        /// match returns null.
        /// </summary>
        private static Parameter GetParameterById(
            IReadOnlyDictionary<string, Parameter> instanceParametersById,
            IReadOnlyDictionary<string, Parameter> typeParametersById,
            string parameterId)
        {
            if (string.IsNullOrWhiteSpace(parameterId))
                return null;

            if (instanceParametersById != null && instanceParametersById.TryGetValue(parameterId, out Parameter instanceParameter))
                return instanceParameter;

            if (typeParametersById != null && typeParametersById.TryGetValue(parameterId, out Parameter typeParameter))
                return typeParameter;

            return null;
        }

        /// <summary>
        /// Built-in parameters have negative ids, so keys can start with a minus sign, and
        /// descriptor ids must use the same text form to match.
        /// </summary>
        private static string GetParameterIdString(Parameter parameter) => parameter.Id.Value.ToString();

        /// <summary>
        /// Returns a name such as 'Wall 1 (ID: 12345)'. It uses the runtime class name when the
        /// element's name is blank, and only 'ID: n' if reading the name throws.
        /// </summary>
        private static string GetElementDisplayName(Element element)
        {
            if (element == null) return "Unknown";
            try
            {
                string name = element.Name;
                if (string.IsNullOrWhiteSpace(name))
                    name = element.GetType().Name;
                return $"{name} (ID: {GetElementIdValue(element.Id)})";
            }
            catch
            {
                return $"ID: {GetElementIdValue(element.Id)}";
            }
        }

        /// <summary>
        /// Gives the numeric id used in every display name and message built here.
        /// </summary>
        private static long GetElementIdValue(ElementId id) => id.Value;
    }
}
