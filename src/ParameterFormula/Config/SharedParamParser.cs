using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanvoRo.Localization;
using LanvoRo.ParameterFormula.Models;

namespace LanvoRo.ParameterFormula.Config;

/// <summary>
/// Reads a Revit shared parameter file: tab-separated rows "GROUP id name" and
/// "PARAM guid name datatype datacategory groupid ...", with "#" comments and "*" header rows.
/// </summary>
public static class SharedParamParser
{
    /// <summary>
    /// False when the file can't be read, has no GROUP/PARAM header or holds a malformed row;
    /// the diagnostic then names the reason and the line.
    /// </summary>
    public static bool ParseSharedParamFile(string path, out List<string> groupNames, out List<SharedParamItem> items, out string specDiagnostic)
    {
        groupNames = new List<string>();
        items = new List<SharedParamItem>();
        specDiagnostic = null;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception ex)
        {
            specDiagnostic = ex.Message;
            return false;
        }

        if (!lines.Any(l => l.StartsWith("*GROUP\t")) || !lines.Any(l => l.StartsWith("*PARAM\t")))
        {
            specDiagnostic = TranslationManager.Translate("Msg_NotSharedParamFile", "This is not a Revit shared parameter file (no *GROUP or *PARAM header).");
            return false;
        }

        var groups = new Dictionary<string, string>();
        var errors = new List<string>();
        for (var i = 0; i < lines.Length; i++)
        {
            var fields = lines[i].Split('\t');
            if (fields[0] == "GROUP")
            {
                if (fields.Length >= 3 && int.TryParse(fields[1], out _) && fields[2].Trim() != "") groups[fields[1]] = fields[2];
                else errors.Add(string.Format(TranslationManager.Translate("Msg_BadSharedParamGroup", "Line {0}: invalid GROUP row: {1}"), i + 1, lines[i]));
            }
            else if (fields[0] == "PARAM")
            {
                if (fields.Length >= 6 && Guid.TryParse(fields[1], out _) && fields[2].Trim() != "" && groups.TryGetValue(fields[5], out var group))
                    items.Add(new SharedParamItem { Name = fields[2], GroupName = group });
                else errors.Add(string.Format(TranslationManager.Translate("Msg_BadSharedParamRow", "Line {0}: invalid PARAM row: {1}"), i + 1, lines[i]));
            }
        }

        groupNames = groups.Values.Distinct().ToList();
        if (errors.Count == 0) return true;
        specDiagnostic = string.Join("\n", errors);
        return false;
    }
}
