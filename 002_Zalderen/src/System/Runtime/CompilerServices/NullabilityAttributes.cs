#pragma warning disable CS9113
namespace System.Runtime.CompilerServices
{
    /// <summary>
    ///   Specifies the default nullable context used in the current context.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
            global::System.AttributeTargets.Delegate |
            global::System.AttributeTargets.Interface |
            global::System.AttributeTargets.Method |
            global::System.AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : global::System.Attribute
    {
        /// <summary>
        /// The nullable context value given to the constructor, kept unchanged.
        /// </summary>
        public readonly byte Flag;

        /// <summary>
        ///   Initializes a new instance of the <see cref="NullableContextAttribute"/>
        ///   class.
        /// </summary>
        /// <param name="flag">The nullable flag value.</param>
        public NullableContextAttribute(byte flag) => Flag = flag;
    }

    /// <summary>
    ///   Specifies the nullability of type references.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
            global::System.AttributeTargets.Delegate |
            global::System.AttributeTargets.Event |
            global::System.AttributeTargets.Field |
            global::System.AttributeTargets.GenericParameter |
            global::System.AttributeTargets.Parameter |
            global::System.AttributeTargets.Property |
            global::System.AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : global::System.Attribute
    {
        /// <summary>
        /// Holds one flag per type in a possibly nested type reference. The single-byte constructor
        /// stores a one-element array.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        ///   Initializes a new instance of the <see cref="NullableAttribute"/>
        ///   class.
        /// </summary>
        /// <param name="flag">The nullable flag value.</param>
        public NullableAttribute(byte flag) => NullableFlags = new byte[] { flag };

        /// <summary>
        ///   Initializes a new instance of the <see cref="NullableAttribute"/>
        ///   class.
        /// </summary>
        /// <param name="flags">The nullable flag values.</param>
        public NullableAttribute(byte[] flags) => NullableFlags = flags;
    }

    /// <summary>
    ///   Specifies the version of the C# language used to generate reference
    ///   assembly safety rules.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// The language version passed to the constructor.
        /// </summary>
        public readonly int Version;

        /// <summary>
        ///   Initializes a new instance of the <see cref="RefSafetyRulesAttribute"/>
        ///   class.
        /// </summary>
        /// <param name="version">The language version used when the assembly
        /// was compiled.</param>
        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Types marked with this attribute are ignored when other assemblies reference this one, so
    /// these same-named declarations cannot clash with theirs. Like the types above, it is declared
    /// here because .NET Framework 4.8 does not define it. Its namespace and name must stay exactly
    /// as written for the C# compiler to recognize it.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Assembly | global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum |
        global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method |
        global::System.AttributeTargets.Property | global::System.AttributeTargets.Field |
        global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface |
        global::System.AttributeTargets.Delegate)]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
#pragma warning restore CS9113
