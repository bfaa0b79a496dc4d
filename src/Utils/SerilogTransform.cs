/*
 * Serilog helpers: a destructuring policy that logs IStringEnum values as their ToString text, and
 * a projection of config entries for logging that hides the account token.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Diagnostics.CodeAnalysis;

namespace FenvaTia.NET.Utils;

internal class SerilogTransform
{
    internal class StringEnumPolicy : IDestructuringPolicy
    {
        public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue? result)
        {
            if (value is IStringEnum stringEnum)
            {
                // false keeps the string a plain scalar rather than destructuring it further.
                result = propertyValueFactory.CreatePropertyValue(stringEnum.ToString(), false);
                return true;
            }

            result = null;
            return false;
        }
    }

    /// <summary>
    /// A non-empty token becomes "***", a null or empty one becomes "", and the other listed fields
    /// pass through unchanged; fields not listed are left out of the log.
    /// </summary>
    internal static object Transform(Config.ConfigEntries entries)
    {
        return new
        {
            AccountToken = string.IsNullOrEmpty(entries.AccountToken) ? "" : "***",
            entries.AllowHPGConnection,
            entries.AutoConnect,
            entries.PushToTalk,
            entries.XPlaneFMSAirac,
            entries.FMSPlanAlert,
            entries.XPlaneRootFolder,
            entries.MSFSCommunityFolder
        };
    }
}
