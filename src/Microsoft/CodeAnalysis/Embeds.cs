/*
 * Declares two internal attributes: an empty marker, and a module-only, non-repeatable attribute
 * that stores a rules version number.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Assigned only by the constructor and read-only afterwards.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int safetyRulesVersion) { Version = safetyRulesVersion; }
    }
}
