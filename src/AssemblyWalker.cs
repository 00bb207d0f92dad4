/*
 * Walks a Roslyn assembly symbol and flattens its public API into a list of IndexedTypeInfo
 * records, each stamped with the package name, version and assembly name. Walk starts at the
 * global namespace, and WalkNamespace recurses through child namespaces. For each public type,
 * ExtractTypeInfo gathers names, kind, generic constraints, the XML doc summary and a member list
 * built by ExtractMembers and ExtractMemberInfo. All entries go into one shared list in traversal
 * order. Display strings come from the two static formats, and source locations are filled only
 * for symbols declared in source.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace EvraNix.CSharp.Services;

public class AssemblyWalker
{
    /// <summary>
    /// Minimally qualified output omits namespaces the symbol does not need, so a type shows as
    /// List&lt;T&gt;; it is used for short names, signatures, return types and constraint types.
    /// </summary>
    private static readonly SymbolDisplayFormat DisplayFormat = SymbolDisplayFormat.MinimallyQualifiedFormat;
    /// <summary>
    /// Full names carry the namespace and containing types but no global:: prefix, keep type
    /// parameters, and use keywords such as int for special types; a type Inner nested in Outer in
    /// namespace A.B becomes A.B.Outer.Inner.
    /// </summary>
    private static readonly SymbolDisplayFormat FullNameFormat = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    /// <summary>
    /// Builds a new list on each call, so nothing carries over between walks; the assembly's own
    /// name is recorded on every entry.
    /// </summary>
    public List<IndexedTypeInfo> Walk(IAssemblySymbol assembly, string packageName, string packageVersion)
    {
        var results = new List<IndexedTypeInfo>();
        WalkNamespace(assembly.GlobalNamespace, packageName, packageVersion, assembly.Name, results);
        return results;
    }

    private void WalkNamespace(
        INamespaceSymbol ns,
        string packageName,
        string packageVersion,
        string assemblyName,
        List<IndexedTypeInfo> results)
    {
        // Walk types in this namespace
        foreach (var type in ns.GetTypeMembers())
        {
            // Only public top-level types are indexed; a non-public type is skipped together with
            // every type nested inside it.
            if (type.DeclaredAccessibility != Accessibility.Public)
                continue;

            // Compiler-generated types are dropped even when they are public.
            if (type.IsImplicitlyDeclared)
                continue;

            var typeInfo = ExtractTypeInfo(type, packageName, packageVersion, assemblyName);
            results.Add(typeInfo);

            // Walk nested types
            foreach (var nested in type.GetTypeMembers())
            {
                // Only one level of nesting is visited: public types directly inside this type are
                // added right after it, types nested within them are not walked, and the
                // implicit-declaration check is not applied to them.
                if (nested.DeclaredAccessibility == Accessibility.Public)
                {
                    results.Add(ExtractTypeInfo(nested, packageName, packageVersion, assemblyName));
                }
            }
        }

        // Recurse into child namespaces
        foreach (var childNs in ns.GetNamespaceMembers())
        {
            // Depth-first: the types of a namespace are added before those of its child
            // namespaces.
            WalkNamespace(childNs, packageName, packageVersion, assemblyName, results);
        }
    }

    private IndexedTypeInfo ExtractTypeInfo(
        INamedTypeSymbol type,
        string packageName,
        string packageVersion,
        string assemblyName)
    {
        // The name is the short display form and fullName the qualified one, so two types can
        // share a name but not a full name.
        var name = type.ToDisplayString(DisplayFormat);
        var fullName = type.ToDisplayString(FullNameFormat);
        // Falls back to an empty string when ContainingNamespace is null.
        var @namespace = type.ContainingNamespace?.ToDisplayString() ?? "";
        var kind = GetTypeKind(type);
        // Null both for non-generic types and for generic types without any constraint clause.
        var constraints = GetConstraints(type);

        // Extract XML docs
        var doc = XmlDocParser.Parse(type.GetDocumentationCommentXml());

        // Extract members
        var members = ExtractMembers(type);
        // When the type has no in-source location, as for symbols loaded from a compiled assembly,
        // the file path and line are both null.
        var (filePath, line) = GetSourceLocation(type);

        // Only the summary of the type's XML docs is kept; a null parse result leaves it null.
        return new IndexedTypeInfo(
            name,
            fullName,
            @namespace,
            kind,
            constraints,
            doc?.Summary,
            packageName,
            packageVersion,
            assemblyName,
            members,
            filePath,
            line);
    }

    private List<IndexedMemberInfo> ExtractMembers(INamedTypeSymbol type)
    {
        var members = new List<IndexedMemberInfo>();

        // GetMembers returns every member kind, including accessor methods and nested types, so
        // the filters below narrow it down. The accessibility test keeps only the exact Public and
        // Protected levels, which also leaves out protected internal and private protected
        // members.
        foreach (var member in type.GetMembers())
        {
            // Skip implicit, non-public, and accessor methods
            if (member.DeclaredAccessibility != Accessibility.Public &&
                member.DeclaredAccessibility != Accessibility.Protected)
                continue;

            // Drops implicit members such as a compiler-supplied parameterless constructor.
            if (member.IsImplicitlyDeclared)
                continue;

            if (member is INamedTypeSymbol) // Nested types handled separately
                continue;

            // Unsupported member kinds come back as null and are not added.
            var memberInfo = ExtractMemberInfo(member);
            if (memberInfo != null)
                members.Add(memberInfo);
        }

        return members;
    }

    /// <summary>
    /// Returns null for any symbol that is not a method, property, field or event, and for method
    /// kinds other than ordinary, reduced extension, constructor, user-defined operator and
    /// conversion. Property and event accessors, static constructors and finalizers are therefore
    /// excluded. Every branch that does not return assigns signature, which the compiler requires
    /// before it is used below.
    /// </summary>
    private IndexedMemberInfo? ExtractMemberInfo(ISymbol member)
    {
        var doc = XmlDocParser.Parse(member.GetDocumentationCommentXml());

        string? kind = null;
        string name = member.Name;
        string signature;
        string? returnType = null;

        switch (member)
        {
            case IMethodSymbol method:
                if (method.MethodKind == MethodKind.Ordinary || method.MethodKind == MethodKind.ReducedExtension)
                {
                    kind = "method";
                    signature = method.ToDisplayString(DisplayFormat);
                    returnType = method.ReturnType.ToDisplayString(DisplayFormat);
                }
                else if (method.MethodKind == MethodKind.Constructor)
                {
                    kind = "constructor";
                    // Every constructor gets the name .ctor regardless of the type name and
                    // carries no return type.
                    name = ".ctor";
                    signature = method.ToDisplayString(DisplayFormat);
                }
                else if (method.MethodKind == MethodKind.UserDefinedOperator || method.MethodKind == MethodKind.Conversion)
                {
                    // User-defined operators and conversion operators share the operator kind, and
                    // both record their return type.
                    kind = "operator";
                    signature = method.ToDisplayString(DisplayFormat);
                    returnType = method.ReturnType.ToDisplayString(DisplayFormat);
                }
                else
                {
                    return null;
                }
                break;

            case IPropertySymbol prop:
                // Indexers are properties in Roslyn and are told apart only by IsIndexer; in both
                // cases the return type is the property type.
                kind = prop.IsIndexer ? "indexer" : "property";
                signature = FormatPropertySignature(prop);
                returnType = prop.Type.ToDisplayString(DisplayFormat);
                break;

            case IFieldSymbol field:
                if (field.IsConst)
                {
                    kind = "constant";
                    // The constant value is interpolated as is, so a const int Max with value 10
                    // yields int Max = 10, and a string constant appears without quotes.
                    signature = $"{field.Type.ToDisplayString(DisplayFormat)} {field.Name} = {field.ConstantValue}";
                }
                else
                {
                    kind = "field";
                    signature = $"{field.Type.ToDisplayString(DisplayFormat)} {field.Name}";
                }
                // Fields and constants both report their declared type as the return type.
                returnType = field.Type.ToDisplayString(DisplayFormat);
                break;

            case IEventSymbol evt:
                kind = "event";
                // Built by hand with a leading event keyword, for example event EventHandler
                // Changed.
                signature = $"event {evt.Type.ToDisplayString(DisplayFormat)} {evt.Name}";
                returnType = evt.Type.ToDisplayString(DisplayFormat);
                break;

            default:
                return null;
        }

        // The location is looked up only after the kind is known, because skipped members have
        // already returned.
        var (filePath, line) = GetSourceLocation(member);

        // Only IsStatic is read from the symbol; the summary, returns, remarks and example come
        // from the parsed docs and are null when the parse yields nothing.
        return new IndexedMemberInfo(
            name,
            kind,
            signature,
            returnType,
            member.IsStatic,
            doc?.Summary,
            XmlDocParser.FormatParameters(doc?.Parameters),
            doc?.Returns,
            doc?.Remarks,
            doc?.Example,
            filePath,
            line);
    }

    /// <summary>
    /// Builds a declaration such as int Count { get; set; } or string this[int index, string key] {
    /// get; }. Only accessors whose declared accessibility ranks at or above Protected in the
    /// Accessibility enum are listed, so private and private protected accessors are omitted. An
    /// init-only setter shows as init, and a property with no listed accessor still ends in { }.
    /// </summary>
    private static string FormatPropertySignature(IPropertySymbol prop)
    {
        var sb = new StringBuilder();
        sb.Append(prop.Type.ToDisplayString(DisplayFormat));
        sb.Append(' ');

        if (prop.IsIndexer)
        {
            sb.Append("this[");
            sb.Append(string.Join(", ", prop.Parameters.Select(p => $"{p.Type.ToDisplayString(DisplayFormat)} {p.Name}")));
            sb.Append(']');
        }
        else
        {
            sb.Append(prop.Name);
        }

        sb.Append(" { ");
        if (prop.GetMethod != null && prop.GetMethod.DeclaredAccessibility >= Accessibility.Protected)
            sb.Append("get; ");
        if (prop.SetMethod != null && prop.SetMethod.DeclaredAccessibility >= Accessibility.Protected)
        {
            if (prop.SetMethod.IsInitOnly)
                sb.Append("init; ");
            else
                sb.Append("set; ");
        }
        sb.Append('}');

        return sb.ToString();
    }

    private static (string? filePath, int? line) GetSourceLocation(ISymbol symbol)
    {
        // For a partial type this takes just one of its declarations.
        var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
        if (location == null)
            return (null, null);

        var span = location.GetLineSpan();
        return (span.Path, span.StartLinePosition.Line + 1); // 1-based
    }

    /// <summary>
    /// Records keep their class or struct flavor: record Point gives record class, and record
    /// struct Point gives record struct. Unlisted kinds, such as TypeKind.Error, fall back to type.
    /// </summary>
    private static string GetTypeKind(INamedTypeSymbol type)
    {
        return type.TypeKind switch
        {
            TypeKind.Class when type.IsRecord => "record class",
            TypeKind.Class => "class",
            TypeKind.Struct when type.IsRecord => "record struct",
            TypeKind.Struct => "struct",
            TypeKind.Interface => "interface",
            TypeKind.Enum => "enum",
            TypeKind.Delegate => "delegate",
            _ => "type"
        };
    }

    /// <summary>
    /// Builds one where clause per constrained type parameter, ordering parts as class, struct,
    /// notnull, unmanaged, constraint types, then new(), and joins the clauses with spaces. For
    /// Map&lt;K, V&gt; with K : notnull and V : class, IDisposable, new(), the result is where K :
    /// notnull where V : class, IDisposable, new(). If no parameter has a constraint, the result is
    /// null rather than empty.
    /// </summary>
    private static string? GetConstraints(INamedTypeSymbol type)
    {
        if (!type.IsGenericType)
            return null;

        var constraints = new List<string>();

        foreach (var typeParam in type.TypeParameters)
        {
            var paramConstraints = new List<string>();

            if (typeParam.HasReferenceTypeConstraint)
                paramConstraints.Add("class");
            // Roslyn also sets the value-type flag for unmanaged, which already implies struct.
            if (typeParam.HasValueTypeConstraint && !typeParam.HasUnmanagedTypeConstraint)
                paramConstraints.Add("struct");
            if (typeParam.HasNotNullConstraint)
                paramConstraints.Add("notnull");
            if (typeParam.HasUnmanagedTypeConstraint)
                paramConstraints.Add("unmanaged");

            foreach (var constraintType in typeParam.ConstraintTypes)
            {
                paramConstraints.Add(constraintType.ToDisplayString(DisplayFormat));
            }

            if (typeParam.HasConstructorConstraint)
                paramConstraints.Add("new()");

            if (paramConstraints.Count > 0)
            {
                constraints.Add($"where {typeParam.Name} : {string.Join(", ", paramConstraints)}");
            }
        }

        return constraints.Count > 0 ? string.Join(" ", constraints) : null;
    }
}
