/*
 * Extension helpers that find Roslyn syntax nodes, tokens and symbols for a Visual Studio editor
 * position, and inspect or format the C# they find. A snapshot or caret is first turned into a
 * syntax tree: from the open Roslyn document, or for a Razor file from its project's
 * source-generated C# document. The buffer position is then moved into that tree's coordinates by
 * GetAbsolutePositionInSyntaxTree before any node lookup. Other helpers walk trees, read
 * attributes and single-statement bodies, search compilations for implementations of a type, map
 * generated spans back to Razor files and compute space-based indentation. Several editor paths
 * block the caller with JoinableTaskFactory.Run, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace DorbeFen
{
    public static class RoslynFunctions
    {
        #region Syntax tree extensions

        /// <summary>
        /// Parses with default C# options and no file path; a tree is always produced, and syntax
        /// errors are recorded as diagnostics rather than thrown.
        /// </summary>
        public static SyntaxTree GetSyntaxTree(this string code)
        {
            return CSharpSyntaxTree.ParseText(text: code);
        }

        /// <summary>
        /// Yields every descendant depth-first in pre-order: each child, then that child's whole
        /// subtree, then the next sibling. Each level of nesting adds another nested iterator, so a
        /// node at depth d is passed up through d yields.
        /// </summary>
        public static IEnumerable<SyntaxNode> GetAllChildNodes(this SyntaxNode node)
        {
            foreach (SyntaxNode childNode in node.ChildNodes())
            {
                yield return childNode;
                foreach (SyntaxNode grandChildNode in childNode.GetAllChildNodes())
                    yield return grandChildNode;
            }
        }

        /// <summary>
        /// Filters the pre-order walk, so matches stay in document order, and a match's own
        /// descendants are still visited and can match too.
        /// </summary>
        public static IEnumerable<SyntaxNode> GetAllChildNodes(this SyntaxNode node, SyntaxKind syntaxKind)
        {
            return node.GetAllChildNodes().Where(childNode => childNode.IsKind(syntaxKind));
        }

        /// <summary>
        /// The node itself comes first, followed by the same pre-order walk as GetAllChildNodes.
        /// </summary>
        public static IEnumerable<SyntaxNode> GetAllChildNodesAndSelf(this SyntaxNode node)
        {
            yield return node;
            foreach (SyntaxNode descendantNode in node.GetAllChildNodes())
                yield return descendantNode;
        }

        public static IEnumerable<SyntaxNode> GetAllChildNodesAndSelf(this SyntaxNode node, SyntaxKind syntaxKind)
        {
            return node.GetAllChildNodesAndSelf().Where(childNode => childNode.RawKind == (int) syntaxKind);
        }

        /// <summary>
        /// Despite the name, the search covers all descendants, not only direct children, and the
        /// first match in pre-order wins. Searching a statement `a(b(c));` for InvocationExpression
        /// returns the outer call `a(...)`. The method returns at the first element, so the rest of
        /// the walk never runs.
        /// </summary>
        public static bool TryGetChildNode(this SyntaxNode node, SyntaxKind syntaxKind, out SyntaxNode result)
        {
            foreach (SyntaxNode childNode in node.GetAllChildNodes(syntaxKind))
            {
                result = childNode;
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Ancestors excludes the node itself and runs from the parent outward, so the nearest
        /// enclosing node of the kind is returned.
        /// </summary>
        public static bool TryGetParentNode(this SyntaxNode node, SyntaxKind kind, out SyntaxNode result)
        {
            return node.Ancestors().TryGet(ancestor => ancestor.IsKind(kind), out result);
        }

        /// <summary>
        /// Only a tree's root, or a node built standalone with SyntaxFactory, has no parent, and
        /// the exception names its kind.
        /// </summary>
        public static SyntaxNode GetParentOrThrow(this SyntaxNode node)
        {
            return node.Parent
                   ?? throw new InvalidOperationException(
                       $"Node of kind {(SyntaxKind) node.RawKind} does not have a parent.");
        }

        /// <summary>
        /// Covers `(x) =&gt; ...`, `x =&gt; ...` and `delegate { ... }`; methods and local
        /// functions give false here.
        /// </summary>
        public static bool IsLambdaNode(this SyntaxNode node)
        {
            switch (node.Kind())
            {
                case SyntaxKind.ParenthesizedLambdaExpression:
                case SyntaxKind.SimpleLambdaExpression:
                case SyntaxKind.AnonymousMethodExpression:
                    return true;
                default:
                    return false;
            }
        }

        public static SyntaxNode GetChildNode(this SyntaxNode node, SyntaxKind syntaxKind)
        {
            if (!TryGetChildNode(node, syntaxKind, out SyntaxNode result))
                throw new InvalidOperationException($"Failed to get child node of kind {syntaxKind}");

            return result;
        }

        /// <summary>
        /// Only the node's direct tokens are searched, unlike TryGetChildNode, which descends. For
        /// a method declaration, the IdentifierToken found is the method's name, not a parameter's.
        /// </summary>
        public static bool TryGetChildToken(this SyntaxNode node, SyntaxKind syntaxKind, out SyntaxToken result)
        {
            return node.ChildTokens().TryGet(token => token.IsKind(syntaxKind), out result);
        }

        public static SyntaxToken GetChildToken(this SyntaxNode node, SyntaxKind syntaxKind)
        {
            if (!TryGetChildToken(node, syntaxKind, out SyntaxToken result))
                throw new InvalidOperationException($"Failed to get token of kind {syntaxKind}");

            return result;
        }

        /// <summary>
        /// Throws for a node with no direct identifier token, such as a block.
        /// </summary>
        public static SyntaxToken GetChildIdentifierToken(this SyntaxNode node)
        {
            return node.GetChildToken(SyntaxKind.IdentifierToken);
        }

        #endregion


        #region Semantics

        /// <summary>
        /// The span's offsets are used unchanged, so they must be offsets into that snapshot's
        /// text. For a Razor file, tree offsets refer to the generated C#, not the buffer.
        /// </summary>
        public static SnapshotSpan GetSnapshotSpan(this TextSpan span, ITextSnapshot snapshot)
        {
            return new SnapshotSpan(snapshot, span.Start, span.Length);
        }

        public static SnapshotSpan GetSnapshotSpan(this TextSpan span, SnapshotSpan otherSnapshotSpan)
        {
            return span.GetSnapshotSpan(otherSnapshotSpan.Snapshot);
        }

        /// <summary>
        /// Keeps only the offsets; the snapshot is dropped.
        /// </summary>
        public static TextSpan GetTextSpan(this SnapshotSpan span)
        {
            return new TextSpan(span.Start.Position, span.Length);
        }

        public static bool TryGetClassOrStructDeclarationNode(this SyntaxTree tree, int position, out SyntaxNode result)
        {
            return tree.GetRoot().TryGetClassOrStructDeclarationNode(position, out result);
        }

        /// <summary>
        /// DescendantNodesAndSelf with a span descends only into nodes around the position and
        /// yields outer before inner. Reversing puts the innermost first, so inside a nested type
        /// the nested declaration is returned, not its container. Records and record structs count
        /// as well as classes and structs.
        /// </summary>
        public static bool TryGetClassOrStructDeclarationNode(this SyntaxNode rootNode, int position,
            out SyntaxNode result)
        {
            foreach (var node in rootNode.DescendantNodesAndSelf(new TextSpan(position, 1)).Reverse())
            {
                if (node.IsTypeDeclaration())
                {
                    result = node;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// A node matches if its kind is any of the given kinds. The innermost match wins because
        /// GetParentNodes yields innermost first. With no kinds passed, nothing matches and the
        /// result is false.
        /// </summary>
        public static bool TryGetParentNode(this SnapshotPoint point, out SyntaxNode result,
            params SyntaxKind[] kinds)
        {
            return point.GetParentNodes().TryGet(node => kinds.Contains((SyntaxKind) node.RawKind), out result);
        }

        /// <summary>
        /// Yields the nodes around the position innermost first, ending at the root, or nothing
        /// when the snapshot has no tree. The position is first moved into the tree's coordinates,
        /// which changes it only for Razor files.
        /// </summary>
        public static IEnumerable<SyntaxNode> GetParentNodes(this SnapshotPoint point)
        {
           if (!point.Snapshot.TryGetSyntaxTree(out var syntaxTree))
               return Enumerable.Empty<SyntaxNode>();
           
            return syntaxTree
                   .GetRoot()
                   .DescendantNodesAndSelf(new TextSpan(point.GetAbsolutePositionInSyntaxTree(), 1))
                   .Reverse();
        }

        public static IEnumerable<SyntaxNode> GetParentNodesAndSelf(this SyntaxNode node)
        {
            // This node and its ancestors, from this node out to the root.
            return node.AncestorsAndSelf();
        }

        /// <summary>
        /// Checks the node before its ancestors, and Any stops at the first match.
        /// </summary>
        public static bool ContainsParentOrSelf(this SyntaxNode node, Func<SyntaxNode, bool> predicate)
        {
            return node.GetParentNodesAndSelf().Any(predicate);
        }

        public static bool TryGetNode(this SnapshotPoint point, out SyntaxNode result)
        {
            result = null;

            if (!point.Snapshot.TryGetSyntaxTree(out SyntaxTree tree)) return false;

            // FindNode with a one-character span returns the innermost node covering that
            // character; at the end of the text there is none, so the span is empty there.
            int position = point.GetAbsolutePositionInSyntaxTree();
            result = tree.GetRoot().FindNode(new TextSpan(position, position < tree.Length ? 1 : 0));
            return result != null;
        }

        /// <summary>
        /// FindNode with an empty span at the position gives the innermost node covering it, and
        /// throws if the position lies outside the root's full span.
        /// </summary>
        public static bool TryGetNode(this SyntaxNode root, int position, out SyntaxNode result)
        {
            result = root.FindNode(new TextSpan(position, 0));
            return result != null;
        }

        #endregion


        #region Semantic utilities

        /// <summary>
        /// Adds the character to the start offset of the line. With a 10-character first line and a
        /// one-character line break, (1, 3) gives 11 + 3 = 14.
        /// </summary>
        public static int GetAbsolutePosition(this LinePosition position, SyntaxTree syntaxTree)
        {
            return syntaxTree.GetText().Lines.GetPosition(position);
        }

        /// <summary>
        /// Reads the whole file from disk on each call, so the result follows the saved file rather
        /// than an unsaved buffer.
        /// </summary>
        public static int GetAbsolutePosition(this LinePosition position, string filePath)
        {
            SourceText sourceText = GetSourceTextFromFile(filePath);
            return sourceText.Lines.GetPosition(position);
        }

        /// <summary>
        /// Document.TryGetSyntaxTree succeeds only when the tree is already available without
        /// parsing, so this throws for a document whose tree has not been built yet.
        /// </summary>
        public static SyntaxTree GetSyntaxTree(this Document document)
        {
            if (!document.TryGetSyntaxTree(out var result))
                throw new InvalidOperationException($"Failed to get syntax tree for the document {document.FilePath.Quoted()}");
            
            return result;
            
        }

        #endregion

        #region IDE extensions

        /// <summary>
        /// Compares the content type name with EqualsIgnoreCase against CSharp, and returns the
        /// snapshot so the check can be chained.
        /// </summary>
        public static ITextSnapshot VerifyIsCSharp(this ITextSnapshot snapshot)
        {
            string contentType = snapshot.ContentType.TypeName;
            if (!contentType.EqualsIgnoreCase("CSharp"))
                throw new InvalidOperationException("Expected CSharp content type but was " + contentType.Quoted());

            return snapshot;
        }

        public static SnapshotPoint VerifyIsCSharp(this SnapshotPoint point)
        {
            string contentType = point.GetContentType();
            if (!contentType.EqualsIgnoreCase("CSharp"))
                throw new InvalidOperationException("Expected CSharp content type but was " + contentType.Quoted());

            return point;
        }

        public static string GetContentType(this SnapshotPoint point)
        {
            return point.Snapshot.ContentType.TypeName;
        }

        /// <summary>
        /// The C# tree of the snapshot's document, or the C# generated for a Razor file.
        /// </summary>
        public static bool TryGetSyntaxTree(this ITextSnapshot snapshot, out SyntaxTree syntaxTree)
        {
            string file = snapshot.GetFilePath();
            // Razor files skip the open-document lookup and take the tree from the project's
            // generated document. GetProject throws when no project in the workspace lists the
            // file.
            if (file != null && file.IsRazorFile())
                return file.TryGetRazorSyntaxTree(VisualStudio.GetWorkspace(), out syntaxTree);

            Document document = snapshot.GetOpenDocumentInCurrentContextWithChanges();
            // GetSyntaxTreeAsync is waited on synchronously, blocking the caller until the tree is
            // ready. A snapshot with no open document gives null and false.
            syntaxTree = document == null ? null : ThreadHelper.JoinableTaskFactory.Run(() => document.GetSyntaxTreeAsync());
            return syntaxTree != null;
        }

        public static bool TryGetSyntaxTree(this Microsoft.VisualStudio.Text.Editor.ITextView textView, out SyntaxTree syntaxTree)
        {
            return textView.TextSnapshot.TryGetSyntaxTree(out syntaxTree);
        }

        public static SyntaxTree GetSyntaxTree(this ITextSnapshot snapshot)
        {
            if (!snapshot.TryGetSyntaxTree(out var result))
                throw new InvalidOperationException($"Failed to get syntax tree for the file {snapshot.GetFilePath().Quoted()}");

            return result;
        }

        /// <summary>
        /// A Razor file's position is mapped into its generated C# through the tree's line mappings.
        /// A position outside the mapped C# gives the end of the generated text, where no node is.
        /// </summary>
        public static int GetAbsolutePositionInSyntaxTree(this SnapshotPoint point)
        {
            // A non-Razor snapshot shares coordinates with its tree, so the buffer offset is
            // returned as it is.
            string file = point.Snapshot.GetFilePath();
            if (file == null || !file.IsRazorFile())
                return point.Position;

            // A line and column in the Razor buffer are built so they can be compared with each
            // mapping's MappedSpan, which is in Razor-file coordinates.
            SyntaxTree syntaxTree = point.Snapshot.GetSyntaxTree();
            ITextSnapshotLine line = point.GetContainingLine();
            var position = new LinePosition(line.LineNumber, point.Position - line.Start);
            // The first non-hidden mapping whose Razor span contains the position wins; hidden
            // mappings have no Razor source and are skipped.
            foreach (LineMapping mapping in syntaxTree.GetLineMappings())
            {
                LinePosition mappedStart = mapping.MappedSpan.StartLinePosition;
                if (mapping.IsHidden || !mapping.MappedSpan.Span.Contains(position))
                    continue;

                // The first mapped line starts at the directive's character offset; the lines
                // after it are copied as they are.
                int lineOffset = position.Line - mappedStart.Line;
                int character = lineOffset == 0
                    ? (mapping.CharacterOffset ?? mapping.Span.Start.Character) + position.Character - mappedStart.Character
                    : position.Character;
                return new LinePosition(mapping.Span.Start.Line + lineOffset, character).GetAbsolutePosition(syntaxTree);
            }

            return syntaxTree.Length;
        }

        public static bool TryGetNodeUnderCaret(this Microsoft.VisualStudio.Text.Editor.ITextView textView, out SyntaxNode result)
        {
            return textView.GetCaretSnapshotPoint().TryGetNode(out result);
        }

        public static bool TryGetTokenUnderCaret(this Microsoft.VisualStudio.Text.Editor.ITextView textView, out SyntaxToken result)
        {
            return textView.GetCaretSnapshotPoint().TryGetToken(out result);
        }

        /// <summary>
        /// The arguments of the call around the point; an empty list outside a call.
        /// </summary>
        public static BaseArgumentListSyntax GetArgumentList(this SnapshotPoint point)
        {
            // The nearest enclosing list wins, so in `a(b(|))` the arguments of b are returned,
            // and indexer brackets count too. Outside any call, the returned list has zero
            // arguments rather than null.
            return point.TryGetParentNode(out SyntaxNode node, SyntaxKind.ArgumentList, SyntaxKind.BracketedArgumentList)
                ? (BaseArgumentListSyntax) node
                : SyntaxFactory.ArgumentList();
        }

        /// <summary>
        /// Every overload of the method or constructor called around the point.
        /// </summary>
        public static IEnumerable<IMethodSymbol> GetPossibleMethods(this SnapshotPoint point)
        {
            // Without a semantic model for the point there are no candidates.
            if (point.GetSemanticModel() is not { } semanticModel)
                return Enumerable.Empty<IMethodSymbol>();

            // The call is looked up in the semantic model's own tree, so the node belongs to it.
            SyntaxNode call = semanticModel.SyntaxTree.GetRoot().FindToken(point.GetAbsolutePositionInSyntaxTree()).Parent?.AncestorsAndSelf()
                .FirstOrDefault(node => node is InvocationExpressionSyntax or BaseObjectCreationExpressionSyntax or ConstructorInitializerSyntax);
            if (call == null)
                return Enumerable.Empty<IMethodSymbol>();

            // For an invocation the member group comes from the called expression, such as
            // `list.Add` in `list.Add(x)`, giving every Add overload. Object creations and
            // `base(...)` or `this(...)` initializers are passed whole. The innermost such call is
            // used, so in `f(g(|))` it is g.
            return semanticModel.GetMemberGroup(call is InvocationExpressionSyntax invocation ? invocation.Expression : call).OfType<IMethodSymbol>();
        }

        /// <summary>
        /// FindToken always returns a token; past the last one it gives the end-of-file token, so
        /// once a tree exists the result is true.
        /// </summary>
        public static bool TryGetToken(this SnapshotPoint point, out SyntaxToken result)
        {
            result = default(SyntaxToken);
            if (!point.Snapshot.TryGetSyntaxTree(out var syntaxTree))
                return false;
            
            result = syntaxTree.GetRoot().FindToken(point.GetAbsolutePositionInSyntaxTree());
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Lists only the type's direct members and throws for a node that is not a class, struct
        /// or record. Expression-bodied properties such as `int X =&gt; 1;` are skipped, while
        /// properties with accessor bodies are kept. Both name and type are returned as written in
        /// source.
        /// </summary>
        public static IEnumerable<(string Name, string Type)> GetProperties(this SyntaxNode node)
        {
            foreach (SyntaxNode childNode in node.VerifyTypeDeclaration().ChildNodes())
            {
                if (childNode is PropertyDeclarationSyntax property
                    && !property.ChildNodes().OfType<ArrowExpressionClauseSyntax>().Any())
                {
                    yield return (property.Identifier.ToString(), property.Type.ToString());
                }
            }
        }

        #endregion


        #region Attributes

        public static IEnumerable<AttributeSyntax> GetAttributes(this SyntaxList<AttributeListSyntax> attributeLists)
        {
            return attributeLists.SelectMany(attributeList => attributeList.Attributes);
        }

        public static bool HasAttribute(this SyntaxList<AttributeListSyntax> attributeLists, string attributeName)
        {
            return attributeLists.GetAttributes().Any(attribute => attribute.IsNamed(attributeName));
        }

        public static bool TryGetAttribute(this SyntaxList<AttributeListSyntax> attributeLists, string attributeName,
            out AttributeSyntax result)
        {
            return attributeLists.GetAttributes().TryGet(attribute => attribute.IsNamed(attributeName), out result);
        }

        /// <summary>
        /// For attributeName "Obsolete", `[Obsolete]` and `[ObsoleteAttribute]` match.
        /// `[System.Obsolete]` does not, because the whole written name is compared.
        /// </summary>
        public static bool IsNamed(this AttributeSyntax attribute, string attributeName)
        {
            string name = attribute.Name.ToString();
            return name == attributeName || name == attributeName + "Attribute";
        }

        /// <summary>
        /// Parses the first argument's source text, so `[X(3)]` gives 3 and `[X(-1)]` gives -1.
        /// `[X(Count)]` or `[X(1 + 2)]` gives false with result 0, as does an attribute without
        /// arguments.
        /// </summary>
        public static bool TryGetSingleIntArgument(this AttributeSyntax attribute, out int result)
        {
            result = 0;
            AttributeArgumentSyntax argument = attribute.ArgumentList?.Arguments.FirstOrDefault();

            return argument != null && int.TryParse(argument.Expression.ToString(), out result);
        }

        /// <summary>
        /// The first modifier, or the type keyword when there is none, marks where the
        /// declaration's own text starts after its attributes; in `[A] public class C` it is the
        /// position of `public`.
        /// </summary>
        public static int GetPositionAfterAttributeLists(this TypeDeclarationSyntax typeDeclaration)
        {
            return typeDeclaration.Modifiers.Any()
                ? typeDeclaration.Modifiers[0].SpanStart
                : typeDeclaration.Keyword.SpanStart;
        }

        /// <summary>
        /// A lambda parameter written without a type, as in `(x) =&gt; ...`, has a null Type, so
        /// its identifier marks the start.
        /// </summary>
        public static int GetPositionAfterAttributeLists(this ParameterSyntax parameter)
        {
            if (parameter.Modifiers.Any())
                return parameter.Modifiers[0].SpanStart;

            if (parameter.Type == null)
                return parameter.Identifier.SpanStart;

            return parameter.Type.SpanStart;
        }

        public static int GetPositionAfterAttributeLists(this PropertyDeclarationSyntax property)
        {
            return property.Modifiers.Any()
                ? property.Modifiers[0].SpanStart
                : property.Type.SpanStart;
        }

        /// <summary>
        /// `int X { get; set; }` is an auto-property. `int X =&gt; 1;`, `static int X { get; }` and
        /// any property whose accessor has a body are not. All is true for an empty accessor list.
        /// </summary>
        public static bool IsAutoProperty(this PropertyDeclarationSyntax property)
        {
            return property.ExpressionBody == null
                   && !property.Modifiers.Any(SyntaxKind.StaticKeyword)
                   && property.AccessorList != null
                   && property.AccessorList.Accessors.All(accessor =>
                       accessor.Body == null && accessor.ExpressionBody == null);
        }

        #endregion


        #region Switches

        /// <summary>
        /// Returns the innermost switch statement or switch expression around the token at the
        /// position. A position inside trivia belongs to the token that owns that trivia.
        /// </summary>
        public static bool TryGetSwitchNode(this SyntaxTree tree, int position, out SyntaxNode result)
        {
            result = tree.GetRoot().FindToken(position)
                .Parent?.AncestorsAndSelf()
                .FirstOrDefault(node => node is SwitchExpressionSyntax || node is SwitchStatementSyntax);

            return result != null;
        }

        #endregion


        #region Roslyn extensions

        /// <summary>
        /// Only patterns that name a type give one: `x is int i`, `x is Point { X: 1 }` and a
        /// switch arm `string =&gt;` give int, Point and string. Constant and var patterns give
        /// null, and so does a property pattern with no type, such as `{ Length: 0 }`, because its
        /// Type is null.
        /// </summary>
        public static TypeSyntax GetPatternType(this PatternSyntax pattern)
        {
            switch (pattern)
            {
                case DeclarationPatternSyntax declarationPattern:
                    return declarationPattern.Type;

                case RecursivePatternSyntax recursivePattern:
                    return recursivePattern.Type;

                case TypePatternSyntax typePattern:
                    return typePattern.Type;

                default:
                    return null;
            }
        }

        /// <summary>
        /// `int?` becomes int. A nullable reference type such as `string?` is not
        /// Nullable&lt;T&gt;, so it comes back unchanged.
        /// </summary>
        public static ITypeSymbol UnwrapNullable(this ITypeSymbol type)
        {
            if (type is INamedTypeSymbol namedTypeSymbol
                && namedTypeSymbol.OriginalDefinition?.SpecialType == SpecialType.System_Nullable_T)
            {
                return namedTypeSymbol.TypeArguments[0];
            }

            return type;
        }

        /// <summary>
        /// Each call builds a new compilation holding just this tree and the assembly that defines
        /// object. Symbols from other libraries resolve to error types.
        /// </summary>
        public static SemanticModel GetSingleTreeSemanticModel(this SyntaxTree syntaxTree)
        {
            var compilation = CSharpCompilation.Create(
                assemblyName: "SingleTree",
                syntaxTrees: new[] {syntaxTree},
                references: new[] {MetadataReference.CreateFromFile(typeof(object).Assembly.Location)});

            return compilation.GetSemanticModel(syntaxTree);
        }

        /// <summary>
        /// Scans the compilation's own assembly and the references that can see the type, then
        /// keeps concrete classes and structs. The result is sorted by simple Name; because OrderBy
        /// is stable, types with the same name keep their scan order.
        /// </summary>
        public static IEnumerable<INamedTypeSymbol> GetImplementations(
            this Compilation compilation,
            ITypeSymbol baseTypeOrInterface)
        {
            return compilation
                .GetAssembliesPossiblyReferencingType(baseTypeOrInterface)
                .SelectMany(assembly => assembly.GlobalNamespace.GetAllTypes())
                .Where(type => type.IsConcreteImplementationOf(baseTypeOrInterface))
                .OrderBy(type => type.Name);
        }

        /// <summary>
        /// The compilation's own assembly is always yielded first and is not repeated if it shows
        /// up among the references. A reference is kept if it is the type's own assembly, or if one
        /// of its modules lists that assembly among its direct references. An assembly that reaches
        /// the type only through another assembly is skipped.
        /// </summary>
        public static IEnumerable<IAssemblySymbol> GetAssembliesPossiblyReferencingType(
            this Compilation compilation,
            ITypeSymbol type)
        {
            IAssemblySymbol typeAssembly = type.ContainingAssembly;

            yield return compilation.Assembly;

            foreach (MetadataReference reference in compilation.References)
            {
                if (!(compilation.GetAssemblyOrModuleSymbol(reference) is IAssemblySymbol assemblyReference))
                    continue;

                if (SymbolEqualityComparer.Default.Equals(assemblyReference, compilation.Assembly))
                    continue;

                if (!SymbolEqualityComparer.Default.Equals(assemblyReference, typeAssembly)
                    && !assemblyReference.Modules.Any(module =>
                        module.ReferencedAssemblySymbols.Any(referenced =>
                            SymbolEqualityComparer.Default.Equals(referenced, typeAssembly))))
                {
                    continue;
                }

                yield return assemblyReference;
            }
        }

        /// <summary>
        /// Recurses through nested namespaces, and for each type through its nested types at any
        /// depth. Results follow member order, with each type before its nested types.
        /// </summary>
        public static IEnumerable<INamedTypeSymbol> GetAllTypes(this INamespaceSymbol namespaceSymbol)
        {
            foreach (INamespaceOrTypeSymbol namespaceOrType in namespaceSymbol.GetMembers())
            {
                if (namespaceOrType is INamespaceSymbol subNamespace)
                {
                    foreach (INamedTypeSymbol namedType in subNamespace.GetAllTypes())
                        yield return namedType;
                }
                else if (namespaceOrType is INamedTypeSymbol typeSymbol)
                {
                    foreach (INamedTypeSymbol namedType in typeSymbol.GetSelfAndNestedTypes())
                        yield return namedType;
                }
            }
        }

        public static IEnumerable<INamedTypeSymbol> GetSelfAndNestedTypes(this INamedTypeSymbol type)
        {
            yield return type;

            foreach (INamedTypeSymbol nestedType in type.GetTypeMembers())
            foreach (INamedTypeSymbol nestedNestedType in nestedType.GetSelfAndNestedTypes())
                yield return nestedNestedType;
        }

        /// <summary>
        /// Abstract and static types are rejected, as are interfaces, enums and delegates. For an
        /// interface target, every interface in AllInterfaces counts, including inherited ones. For
        /// a class target, the type itself counts, so C is reported as an implementation of C.
        /// </summary>
        public static bool IsConcreteImplementationOf(
            this INamedTypeSymbol type,
            ITypeSymbol baseTypeOrInterface)
        {
            if (type.IsAbstract || type.IsStatic)
                return false;

            if (type.TypeKind != TypeKind.Class && type.TypeKind != TypeKind.Struct)
                return false;

            if (baseTypeOrInterface.TypeKind == TypeKind.Interface)
            {
                return type.AllInterfaces
                    .Any(@interface => SymbolEqualityComparer.Default.Equals(@interface, baseTypeOrInterface));
            }

            return SymbolEqualityComparer.Default.Equals(type, baseTypeOrInterface)
                   || type.GetBaseTypes().Any(baseType =>
                       SymbolEqualityComparer.Default.Equals(baseType, baseTypeOrInterface));
        }

        /// <summary>
        /// Walks from the direct base up to System.Object. Interfaces and object itself have no
        /// base type, so they yield nothing.
        /// </summary>
        public static IEnumerable<INamedTypeSymbol> GetBaseTypes(this INamedTypeSymbol type)
        {
            for (INamedTypeSymbol baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                yield return baseType;
        }

        #endregion


        #region Misc

        /// <summary>
        /// Throws ArgumentException naming `node` for anything other than a property declaration.
        /// ValueText gives the name without the `@` of a verbatim identifier.
        /// </summary>
        public static string GetPropertyDeclarationName(this SyntaxNode node)
        {
            return node.VerifyArgumentIsPropertyDeclaration(nameof(node)).GetChildToken(SyntaxKind.IdentifierToken)
                .ValueText;
        }

        public static SyntaxNode VerifyArgumentIsPropertyDeclaration(this SyntaxNode node, string argumentName)
        {
            return node.VerifyArgumentIsKind(SyntaxKind.PropertyDeclaration, argumentName);
        }

        public static SyntaxNode VerifyArgumentIsFieldDeclaration(this SyntaxNode node, string argumentName)
        {
            return node.VerifyArgumentIsKind(SyntaxKind.FieldDeclaration, argumentName);
        }

        public static SyntaxNode VerifyTypeDeclaration(this SyntaxNode node)
        {
            if (node.IsTypeDeclaration())
                return node;

            throw new InvalidOperationException(
                $"Expected a class or struct node but was {(SyntaxKind) node.RawKind}");
        }

        /// <summary>
        /// The argument name is passed as the exception's parameter name, so the message points at
        /// the caller's parameter.
        /// </summary>
        public static SyntaxNode VerifyArgumentIsKind(this SyntaxNode node, SyntaxKind kind, string argumentName)
        {
            if (node.IsKind(kind))
                return node;

            throw new ArgumentException($"Expecting a node of {kind} but was {(SyntaxKind) node.RawKind}", argumentName);
        }

        /// <summary>
        /// Records and record structs count alongside classes and structs; interfaces and enums do
        /// not.
        /// </summary>
        public static bool IsTypeDeclaration(this SyntaxNode node)
        {
            return node.IsKind(SyntaxKind.ClassDeclaration)
                   || node.IsKind(SyntaxKind.StructDeclaration)
                   || node.IsKind(SyntaxKind.RecordDeclaration)
                   || node.IsKind(SyntaxKind.RecordStructDeclaration);
        }

        /// <summary>
        /// Gives false when the caret has no surrounding nodes, such as when there is no tree.
        /// Otherwise the semantic model supplies the nearest symbol whose declaration encloses the
        /// caret, such as the method whose body holds it.
        /// </summary>
        public static bool TryGetSymbolUnderCaret(this TextEditor editor, out ISymbol result)
        {
            result = null;
            if (!editor.CaretSnapshotPoint.GetParentNodes().TryGetFirst(out SyntaxNode node))
                return false;

            SemanticModel semanticModel = editor.CaretSnapshotPoint.GetSemanticModel();
            result = semanticModel.GetEnclosingSymbol(editor.CaretPosition);
            return result != null;
        }

        /// <remarks>
        /// Returns -1 if there's no preceding character.
        /// </remarks>
        public static int GetPrecedingNonWhiteSpaceCharPosition(this Microsoft.VisualStudio.Text.Editor.ITextView textView)
        {
            // Scanning starts at the character just before the caret. For `foo  |` with the caret
            // at 5, indexes 4 and 3 are spaces and 2, the last o, is returned. Line breaks count
            // as whitespace, so the scan crosses lines.
            Microsoft.VisualStudio.Text.Editor.CaretPosition caretPosition = textView.Caret.Position;
            int position = caretPosition.BufferPosition.Position;

            ITextSnapshot text = textView.TextSnapshot;
            for (int i = position - 1; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(text[i]))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Documents without a file path are left out.
        /// </summary>
        public static IEnumerable<string> GetFiles(this Project project)
        {
            foreach (Document document in project.Documents)
            {
                string filepath = document.FilePath;
                if (filepath != null)
                    yield return filepath;
            }
        }

        public static SyntaxTree GetSyntaxTree(this SourceGeneratedDocument document)
        {
            if (!document.TryGetSyntaxTree(out var result))
                throw new InvalidOperationException($"Failed to get syntax tree for document {document.Name.Quoted()}");
            
            return result;
        }

        /// <summary>
        /// GetProject throws when no project lists the file, so on that path this throws instead of
        /// returning false.
        /// </summary>
        public static bool TryGetRazorSyntaxTree(this string razorFile, Microsoft.CodeAnalysis.Workspace workspace, out SyntaxTree result)
        {
            return razorFile.TryGetRazorSyntaxTree(razorFile.GetProject(workspace), out result);
        }

        /// <summary>
        /// Gives false when the project has no matching generated document, or when that document's
        /// tree is not yet available.
        /// </summary>
        public static bool TryGetRazorSyntaxTree(this string razorFile, Project project, out SyntaxTree result)
        {
            result = null;
            return razorFile.TryGetRazorGeneratedDocument(project, out var document)
                   && document.TryGetSyntaxTree(out result);
        }

        public static SourceGeneratedDocument GetRazorGeneratedDocument(this string razorFile, Project project)
        {
            if (!razorFile.TryGetRazorGeneratedDocument(project, out var result))
                throw new InvalidOperationException("Failed to get generated document for the razor file " + razorFile.Quoted());

            return result;
        }

        public static bool TryGetRazorGeneratedDocument(this string razorFile, Project project, out SourceGeneratedDocument result)
        {
            // The generated name is the relative path with every dot turned into an underscore,
            // plus ".g.cs". A relative path "Index.razor" looks for "Index_razor.g.cs", and dots
            // in folder names are replaced too.
            string fileName = razorFile.GetRelativePath(project.GetRootDirectory()).Value.Replace(".", "_") + ".g.cs";
            foreach (SourceGeneratedDocument document in project.GetSourceGeneratedDocuments())
            {
                if (document.Name.PathEquals(fileName))
                {
                    result = document;
                    return true;
                }
            }

            result = null;
            return false;
        }

        public static IEnumerable<SourceGeneratedDocument> GetSourceGeneratedDocuments(this Project project)
        {
            // Waits synchronously on the asynchronous call, blocking the caller until the
            // generated documents are available.
            return ThreadHelper.JoinableTaskFactory.Run(() => project.GetSourceGeneratedDocumentsAsync().AsTask());
        }

        public static string GetRootDirectory(this Project project)
        {
            return project.FilePath.GetDirectoryName();
        }

        /// <summary>
        /// Searches each project's documents and additional documents in solution order and returns
        /// the first that lists the path, so a file in several projects maps to the first.
        /// Searching additional documents lets non-C# files such as Razor files be found.
        /// </summary>
        public static Project GetProject(this string filePath, Microsoft.CodeAnalysis.Workspace workspace)
        {
            foreach (Project project in workspace.CurrentSolution.Projects)
            {
                foreach (Document document in project.Documents)
                {
                    if (document.FilePath.PathEquals(filePath))
                        return project;
                }

                foreach (TextDocument document in project.AdditionalDocuments)
                {
                    if (document.FilePath.PathEquals(filePath))
                        return project;
                }
            }
            
            throw new InvalidOperationException("Failed to get project for the file " + filePath.Quoted());
        }
        #endregion


        #region Microsoft Utilities?

        /// <summary>
        /// Both ends are inclusive. For the span (3, 5) to (4, 2): (3, 4) is outside, (3, 5) and
        /// (4, 2) are inside, and (4, 3) is outside.
        /// </summary>
        public static bool Contains(this LinePositionSpan span, LinePosition position)
        {
            if (position.Line < span.Start.Line || position.Line > span.End.Line)
                return false;

            if (position.Line == span.Start.Line && position.Character < span.Start.Character)
                return false;

            return position.Line != span.End.Line || position.Character <= span.End.Character;
        }

        /// <summary>
        /// Maps the span to a razor file if it was generated. Returns the initial span otherwise.
        /// </summary>
        public static TextSpan MapToRazorFileIfAny(
            this TextSpan span,
            SyntaxTree syntaxTree)
        {
            // GetMappedLineSpan follows `#line` directives in the tree; without one, the span
            // comes back unchanged. With one, the mapped start is turned into an offset by reading
            // the mapped file from disk, and the generated span's length is kept.
            FileLinePositionSpan mappedPosition = syntaxTree.GetMappedLineSpan(span);
            if (!mappedPosition.HasMappedPath)
                return span;

            return new TextSpan(mappedPosition.Span.Start.GetAbsolutePosition(mappedPosition.Path), span.Length);
        }

        public static SourceText GetSourceTextFromFile(this string filePath)
        {
            // File.ReadAllText detects the encoding from a byte order mark and otherwise reads
            // UTF-8.
            return SourceText.From(File.ReadAllText(filePath));
        }

        #endregion

        #region Text

        /// <summary>
        /// Letters and digits in the Unicode sense, plus underscore; `@` is not included.
        /// </summary>
        public static bool IsIdentifierChar(this char @char)
        {
            return char.IsLetterOrDigit(@char) || @char == '_';
        }

        #endregion
        

        #region Blocks

        /// <summary>
        /// Succeeds only for exactly one statement; an empty block or a block with two statements
        /// gives false.
        /// </summary>
        public static bool TryGetSingleStatement(this BlockSyntax body, out StatementSyntax result)
        {
            result = null;
            if (body.Statements.Count != 1)
                return false;

            result = body.Statements[0];
            return result != null;
        }

        /// <summary>
        /// `return x;` gives "x", `Foo();` gives "Foo()" and `throw ex;` gives "throw ex". A bare
        /// `return;` or `throw;`, and any other statement kind, give false.
        /// </summary>
        public static bool TryGetSingleStatementExpressionString(this StatementSyntax statement, out string result)
        {
            switch (statement)
            {
                case ReturnStatementSyntax {Expression: { } expression}:
                    result = expression.ToString().Trim();
                    break;

                case ExpressionStatementSyntax expressionStatement:
                    result = expressionStatement.Expression.ToString().Trim();
                    break;

                case ThrowStatementSyntax {Expression: { } expression}:
                    result = "throw " + expression.ToString().Trim();
                    break;

                default:
                    result = null;
                    break;
            }

            return result != null;
        }

        /// <summary>
        /// Methods and local functions qualify only with a block body and no arrow body, and any
        /// block is returned as it is. Lambdas, accessors and expression-bodied members give false.
        /// </summary>
        public static bool TryGetBodyBlock(this SyntaxNode node, out BlockSyntax result)
        {
            switch (node)
            {
                case MethodDeclarationSyntax {Body: { } body, ExpressionBody: null}:
                    result = body;
                    break;

                case LocalFunctionStatementSyntax {Body: { } body, ExpressionBody: null}:
                    result = body;
                    break;

                case BlockSyntax block:
                    result = block;
                    break;

                default:
                    result = null;
                    break;
            }

            return result != null;
        }

        /// <summary>
        /// True for `int M() =&gt; 1;`. A method with neither body nor arrow, such as an abstract
        /// one, gives false.
        /// </summary>
        public static bool IsSingleExpressionMethod(this MethodDeclarationSyntax method)
        {
            return method.Body == null && method.ExpressionBody != null;
        }

        public static bool IsSingleExpressionFunction(this LocalFunctionStatementSyntax function)
        {
            return function.Body == null && function.ExpressionBody != null;
        }

        /// <summary>
        /// Combines the two checks, so `{ return x + 1; }` gives "x + 1".
        /// </summary>
        public static bool TryGetSingleStatementExpression(this BlockSyntax body, out string result)
        {
            result = null;
            return body.TryGetSingleStatement(out StatementSyntax statement)
                   && statement.TryGetSingleStatementExpressionString(out result);
        }

        public static bool IsSingleStatementBlock(this BlockSyntax block)
        {
            return block.Statements.Count == 1;
        }

        public static bool IsSingleStatementBlock(this BlockSyntax block, out StatementSyntax statement)
        {
            return block.Statements.TryGetSingle(out statement);
        }

        /// <summary>
        /// Anonymous `delegate { }` methods are not LambdaExpressionSyntax, so they give false
        /// here, unlike in IsLambdaNode.
        /// </summary>
        public static bool IsFunction(this SyntaxNode node)
        {
            switch (node)
            {
                case MethodDeclarationSyntax:
                case LocalFunctionStatementSyntax:
                case LambdaExpressionSyntax:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// These statements take one embedded statement as their body, so braces are optional, as
        /// in `if (a) b();` or `lock (o) x++;`. Functions are accepted too.
        /// </summary>
        public static bool SupportsSingleStatementBody(this SyntaxNode node)
        {
            if (node.IsFunction())
                return true;

            switch (node)
            {
                case IfStatementSyntax _:
                case ElseClauseSyntax _:
                case WhileStatementSyntax _:
                case DoStatementSyntax _:
                case ForStatementSyntax _:
                case ForEachStatementSyntax _:
                case ForEachVariableStatementSyntax _:
                case UsingStatementSyntax _:
                case LockStatementSyntax _:
                case FixedStatementSyntax _:
                case LabeledStatementSyntax _:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only return and throw statements qualify; an expression statement such as `Foo();` gives
        /// false.
        /// </summary>
        public static bool CanBeFunctionSingleStatementBody(this SyntaxNode node)
        {
            return node is ReturnStatementSyntax || node is ThrowStatementSyntax;
        }
        
        #endregion

        #region Misc

        /// <summary>
        /// Leading whitespace length divided by SpacesInTab with integer division. With 4 spaces
        /// per level, 10 leading spaces give level 2.
        /// </summary>
        public static int GetIndentLevel(this SyntaxToken token, ITextSnapshot snapshot)
        {
            return snapshot.GetLineFromPosition(token.SpanStart).GetIndentLength() / HorizontalIndent.SpacesInTab;
        }

        public static int GetIndentLevel(this SyntaxToken token, SourceText text)
        {
            return text.Lines.GetLineFromPosition(token.SpanStart).GetIndentLength() / HorizontalIndent.SpacesInTab;
        }

        /// <summary>
        /// Divides the point's column, not the line's leading whitespace. With 4 spaces per level,
        /// a point at column 9 gives level 2.
        /// </summary>
        public static int GetIndentLevel(this SnapshotPoint point)
        {
            return point.GetPositionWithinLine() / HorizontalIndent.SpacesInTab;
        }

        public static HorizontalIndent GetIndent(this SnapshotPoint point)
        {
            return HorizontalIndent.Level(point.GetIndentLevel());
        }

        public static int GetIndentLength(this ITextSnapshotLine line)
        {
            return line.GetText().GetWhiteSpacePrefixLength();
        }

        public static int GetIndentLength(this TextLine line)
        {
            return line.ToString().GetWhiteSpacePrefixLength();
        }

        /// <summary>
        /// Unlike GetIndent, this measures the line's leading whitespace, so every point on the
        /// same line gives the same level.
        /// </summary>
        public static HorizontalIndent GetLineIndent(this SnapshotPoint point)
        {
            return HorizontalIndent.Level(point.GetContainingLine().GetIndentLength() / HorizontalIndent.SpacesInTab);
        }

        public static string GetNextIndentString(this int indent)
        {
            return GetIndentString(indent + 1);
        }

        /// <summary>
        /// Level 2 gives 2 × SpacesInTab spaces. A negative level makes the string constructor
        /// throw.
        /// </summary>
        public static string GetIndentString(this int indent)
        {
            return new string(' ', indent * HorizontalIndent.SpacesInTab);
        }

        /// <summary>
        /// True only when the semicolon is the statement's own token, as in `x++;` or `return;`.
        /// Blocks and if statements give false even when their inner statements end in semicolons.
        /// </summary>
        public static bool ShouldAppendSemicolon(this StatementSyntax statement)
        {
            return statement.TryGetChildToken(SyntaxKind.SemicolonToken, out _);
        }

        public static TextSpan GetTextSpan(this BlockSyntax block)
        {
            // Starts at the end of the token before the open brace, so the whitespace or line break
            // before the brace is replaced too. The span ends after the close brace, so it covers
            // the brace pair and everything between them.
            int start = block.OpenBraceToken.GetPreviousToken().Span.End;
            int end = block.CloseBraceToken.Span.End;

            return new TextSpan(start, end - start);
        }

        #endregion
    }
}
