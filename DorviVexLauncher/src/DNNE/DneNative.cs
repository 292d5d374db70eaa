#pragma warning disable

#nullable enable
#pragma warning disable CS1591
#pragma warning disable CS8019
#pragma warning disable CS8981
#pragma warning disable CS1701

namespace DNNE
{
    // Imports attributes from DNNE.Native
    // The attributes types are embedded to not incur a dependency for the tool.

    /// <summary>
    /// Designates a static method for native export
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ExportAttribute : System.Attribute 
    {
        public ExportAttribute() {}

        public string? EntryPoint { get; set; } = null;
    }

    /// <summary>
    /// Defines a C99 type used for native export generation
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Parameter, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class C99DeclCodeAttribute : System.Attribute
    {
        /// <summary>
        /// The code string is not stored in the instance, so it is only available from the
        /// constructor argument recorded in the assembly metadata.
        /// </summary>
        public C99DeclCodeAttribute(string code) {}
    }

    /// <summary>
    /// Defines a C99 type used for native export marshalling
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class C99TypeAttribute : System.Attribute
    {
        /// <summary>
        /// As with C99DeclCode, the value exists only in metadata and is never readable as a
        /// property.
        /// </summary>
        public C99TypeAttribute(string code) {}
    }
}
