using System;
using TELTATRO.Agents.Core;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// Model code → catalog name from the picker lineup, falling back to the raw code.
    /// </summary>
    public static class ModelDisplayName
    {
        public static string For(string modelCode)
        {
            // A blank code displays as empty, never as a catalog name.
            if (string.IsNullOrWhiteSpace(modelCode)) return "";
            foreach (var (code, name, _, _, _) in ClaudeModels.PickerLineup)
                if (string.Equals(code, modelCode, StringComparison.OrdinalIgnoreCase)) return name;
            return modelCode;
        }
    }
}
