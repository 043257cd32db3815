/*
 * Wraps a family parameter in plain fields for display and export: name, spec and group labels,
 * the origin flags and formula data. The one-argument constructor reads the definition and flags.
 * The two-argument one adds the value in the family's current type, whether group and scope may
 * change, and for ElementId parameters the selectable elements. PrTypeName sums up the origin as
 * one label.
 */
using Autodesk.Revit.DB;
using LanvoRo.ParameterFormula.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanvoRo.ParameterFormula;

public class ParameterExtension
{
    public FamilyParameter FaParameter { get; set; }
    private readonly bool _deletePr = false;
    public string ParameterName { get; set; }
    public ForgeTypeId TypeId;
    public string PrType { get; set; }
    public string PrGroup { get; set; }
    public string PrInstance { get; set; }
    public bool IsInstance { get; set; }
    public string PrValue { get; set; }
    public string PrFormula { get; set; }
    public bool ReadOnly { get; set; }
    public bool BuiltIn { get; set; }
    public bool NewName { get; set; }
    public bool NewFormula { get; set; }
    public bool UserModifiable { get; set; }
    public bool IsShared { get; set; }
    public string PrTypeName { get; set; }
    public string SeGroupItem { get; set; }
    public bool CanChangeGroup { get; set; }
    public bool CanChangeScope { get; set; }
    public bool IsElementIdParam { get; set; }
    public List<ElementIdOption> ElementIdOptions { get; set; }

    private readonly string[] _checkFormula = ["+", "-", "*", "/", "not(", "if(", "size_lookup("];
    public const string FileNotFound = "missing";

    /// <summary>
    /// Reads only the parameter itself; no document access is needed.
    /// </summary>
    public ParameterExtension(FamilyParameter faParameter)
    {
        FaParameter = faParameter;
        var definition = faParameter.Definition;
        ParameterName = definition.Name;
        TypeId = definition.GetDataType();
        var groupTypeId = definition.GetGroupTypeId();
        // An empty data type id gives "-" instead of a spec label.
        if (!string.IsNullOrEmpty(TypeId.TypeId))
            PrType = LabelUtils.GetLabelForSpec(TypeId);
        else
            PrType = "-";
        // SeGroupItem stays null when the parameter has no group id.
        if (groupTypeId.TypeId != "") SeGroupItem = LabelUtils.GetLabelForGroup(groupTypeId);

        IsShared = faParameter.IsShared;
        try
        {
            // A definition that is not an InternalDefinition casts to null, and the property
            // access then throws, which the catch turns into BuiltIn = false. An
            // InternalDefinition counts as built-in unless its BuiltInParameter is -1.
            var internalDef = definition as InternalDefinition;
            BuiltIn = true;
            if ((long)internalDef.BuiltInParameter == -1)
                BuiltIn = false;
        }
        catch (Exception)
        {
            BuiltIn = false;
        }

        ReadOnly = faParameter.IsReadOnly;
        // Only parameters that are custom, not read-only and not shared may be renamed.
        NewName = !BuiltIn && !ReadOnly && !IsShared;

        NewFormula = faParameter.CanAssignFormula;
        PrFormula = faParameter.Formula;

        IsInstance = faParameter.IsInstance;
        // PrInstance holds the text "True" or "False" of IsInstance.
        PrInstance = faParameter.IsInstance.ToString();

        UserModifiable = faParameter.UserModifiable;

        // The checks run in priority order, so a read-only built-in parameter is labelled
        // "ReadOnly".
        if (ReadOnly) PrTypeName = "ReadOnly";
        else if (BuiltIn) PrTypeName = "BuiltIn";
        else if (IsShared) PrTypeName = "Shared";
        else PrTypeName = "Custom";
    }

    /// <summary>
    /// Adds what the multi-sheet export needs: the value in the family's current type, whether
    /// group and instance/type may change, and the elements an ElementId value may point to.
    /// </summary>
    public ParameterExtension(FamilyParameter faParameter, Document doc) : this(faParameter)
    {
        // Group and scope both follow one rule: only parameters that are neither built-in nor
        // read-only may change them.
        CanChangeGroup = CanChangeScope = !BuiltIn && !ReadOnly;
        IsElementIdParam = faParameter.StorageType == StorageType.ElementId;
        var currentType = doc?.FamilyManager?.CurrentType;
        // A null document or a family with no current type leaves PrValue and the options unset.
        if (currentType == null) return;
        PrValue = Services.ExportParameterFormula.GetFamilyParamValueString(currentType, faParameter, PrType, doc);
        // Options are the elements of the current value's class, as for schedule parameters.
        var current = IsElementIdParam && currentType.HasValue(faParameter) ? doc.GetElement(currentType.AsElementId(faParameter)) : null;
        if (current != null)
            ElementIdOptions = new FilteredElementCollector(doc).OfClass(current.GetType())
                .Select(e => new ElementIdOption { Name = e.Name, Id = e.Id }).OrderBy(o => o.Name).ToList();
    }
}
