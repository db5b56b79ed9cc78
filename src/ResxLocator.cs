using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GoToResX.Core
{
    /// <summary>
    /// Finds the <c>.resx</c> behind the thing <em>under the editing caret</em>
    /// in a Razor file.
    ///
    ///  * <c>C&lt;text&gt;</c> where <c>C</c> is an <c>IStringLocalizer&lt;T&gt;</c> /
    ///    <c>IHtmlLocalizer&lt;T&gt;</c> field declared in the file itself, in its
    ///    code-behind (<c>.razor.cs</c>) or in an <c>_Imports.razor</c> above it — includes
    ///    both the <c>@inject IStringLocalizer&lt;T&gt; C</c> form and the
    ///    primary-constructor form; or
    ///  * <c>Resources.SomeResource.K</c>, where <c>Resources.SomeResource</c> is a
    ///    generated (<c>StronglyTypedResourceBuilder</c>) <c>*.Designer.cs</c> class with a
    ///    <c>.resx</c> beside it; the candidates are narrowed by the namespace given.
    ///
    /// Resources live in <b>one project</b>: resolution is relative to the
    /// <c>.razor</c> file's own project — its <c>.csproj</c>, its
    /// <c>RootNamespace</c> and the <c>_Imports.razor</c> chain.
    /// </summary>
    public static class ResxLocator
    {
        /* `IStringLocalizer<T> X` or `IHtmlLocalizer<T> X`, with `?` and
           qualified names allowed in T. Also matches the *primary
           constructor* form (`IStringLocalizer<Foo> L)`); the identifier right
           after the type is the tell for a declaration, since a use is followed
           by `[`, `.` or `(`. */
        private static readonly Regex LocalizerDeclaration = new Regex(
            @"\bI(?:String|Html)Localizer\s*<\s*(?:global::)?(?<type>[\w.]+)\s*>\??\s+@?(?<name>\w+)",
            RegexOptions.Compiled);

        private static readonly Regex RazorNamespaceDirective = new Regex(
            @"^\s*@namespace\s+(?<ns>[\w.]+)",
            RegexOptions.Compiled | RegexOptions.Multiline);

        private static readonly Regex CSharpNamespace = new Regex(
            @"^\s*namespace\s+(?<ns>[\w.]+)",
            RegexOptions.Compiled | RegexOptions.Multiline);

        /* `ResourcesPath = "..."`, as set on the localization options. */
        private static readonly Regex ResourcesPathSetting = new Regex(
            @"\bResourcesPath\s*=\s*""(?<path>[^""]*)""",
            RegexOptions.Compiled);

        private static readonly Regex RootNamespaceProperty = new Regex(
            @"<RootNamespace>\s*(?<ns>[^<]+?)\s*</RootNamespace>",
            RegexOptions.Compiled);

        private static readonly Regex AssemblyNameProperty = new Regex(
            @"<AssemblyName>\s*(?<ns>[^<]+?)\s*</AssemblyName>",
            RegexOptions.Compiled);

        private static readonly Regex CultureSuffix = new Regex(
            "^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{2,8})*$",
            RegexOptions.Compiled);

        /* Don't descend into the build output, package caches, or editor state. */
        private static readonly string[] SkippedFolders = {"bin", "obj", "node_modules", ".vs", ".git"};

        /* A usage's span on its line (ending after the closing `]` of a localizer
           usage), with either its localizer or its candidate resource classes. */
        private sealed class Usage
        {
            /// <summary>
            /// Exactly one of localizer and classes is set: localizer usages pass no classes,
            /// resource class usages no localizer.
            /// </summary>
            public Usage(int start, int end,
                         (string Type, string Name)? localizer,
                         IReadOnlyList<ResourceClass> classes)
            {
                Start = start;
                End = end;
                Localizer = localizer;
                Classes = classes;
            }

            public int Start { get; }
            public int End { get; }
            public (string Type, string Name)? Localizer { get; }
            public IReadOnlyList<ResourceClass> Classes { get; }
        }

        /* A generated `Resources.X.Designer.cs` with a .resx beside it. */
        private sealed class ResourceClass
        {
            public ResourceClass(string name, string ns, string resxPath)
            {
                Name = name;
                Namespace = ns;
                ResxPath = resxPath;
            }

            public string Name { get; }
            public string Namespace { get; }
            public string ResxPath { get; }
            /// <summary>
            /// A class in the global namespace has an empty namespace and is shown by name alone.
            /// </summary>
            public string FullName => Namespace.Length == 0 ? Name : Namespace + "." + Name;
        }

        public static ResxLocation Locate(string razorFilePath, string razorText,
                                          string caretLineText, int? caretColumn = null)
        {
            var projectFile = FindProjectFile(razorFilePath);
            // A file in no project yields null, not a location.
            if (projectFile == null) return null;

            var projectDir = Path.GetDirectoryName(projectFile);
            var rootNamespace = GetRootNamespace(projectFile);
            var files = EnumerateProjectFiles(projectDir).ToList();

            var componentName = ComponentName(razorFilePath);
            // A code-behind is the markup path plus `.cs`, such as `Foo.razor.cs`.
            var codeBehind = razorFilePath + ".cs";
            var codeBehindText = File.Exists(codeBehind) ? File.ReadAllText(codeBehind) : null;

            var localizers = new List<(string Type, string Name)>();
            localizers.AddRange(FindLocalizers(razorText));
            if (codeBehindText != null)
                localizers.AddRange(FindLocalizers(codeBehindText));
            foreach (var imports in ImportsFiles(razorFilePath, projectDir))
                localizers.AddRange(FindLocalizers(File.ReadAllText(imports)));

            var classes = FindResourceClasses(files).ToList();

            /* The usage under the caret, whichever kind it is; a line with neither
               falls through. */
            var usage = string.IsNullOrEmpty(caretLineText)
                ? null
                : PickByCaret(LocalizerUsages(caretLineText, localizers)
                              .Concat(ResourceClassUsages(caretLineText, classes))
                              .ToList(), caretColumn);

            // A resource class usage under the caret wins over every localizer, even when the file
            // also declares localizers.
            if (usage?.Classes is { } underCaret)
                return ForResourceClass(underCaret);

            // Without a usage under the caret, a localizer whose type is named like the component
            // is taken, else the first one declared; markup, then code-behind, then imports from
            // nearest to farthest fix that order.
            var found = usage?.Localizer ?? DefaultLocalizer(localizers, componentName);

            /* No localizer at all: the first resource class usage in the markup,
               then in the code-behind. */
            if (found == null && FirstUsage(ResourceClassUsages(razorText, classes)) is { } fromMarkup)
                return ForResourceClass(fromMarkup.Classes);

            if (found == null &&
                codeBehindText != null &&
                FirstUsage(ResourceClassUsages(codeBehindText, classes)) is { } fromCode)
                return ForResourceClass(fromCode.Classes);

            // With no localizer and no resource class usage, the component itself is taken as the
            // localized type, as with `IStringLocalizer<ThisComponent>`.
            var typeName = found?.Type ?? componentName;
            typeName = ResolveTypeName(typeName, componentName, razorFilePath, razorText,
                                       codeBehindText, projectDir, rootNamespace, files);

            var resourcesPath = FindResourcesPath(files);
            var expected = ExpectedResourceName(typeName, rootNamespace, resourcesPath);

            var resxFiles = files.Where(f => f.EndsWith(".resx", StringComparison.OrdinalIgnoreCase)).ToList();
            /* culture files after the neutral one */
            var ordered = resxFiles
                .OrderBy(f => IsNeutral(f) ? 0 : 1)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The bundle name of a resx is the manifest name of its neutral file, so
            // `Pages/Foo.de-DE.resx` and `Pages/Foo.resx` both give `Root.Pages.Foo` and compare
            // equal to the same expected name.
            string BundleName(string r) => ManifestName(WithoutCulture(r), projectDir, rootNamespace);
            var match = ordered.FirstOrDefault(f =>
                string.Equals(BundleName(f), expected, StringComparison.OrdinalIgnoreCase));

            // No resx has the exact expected manifest name, for instance when the resources were
            // placed by hand or `ResourcesPath` was not found; only then is the file name alone
            // used.
            if (match == null)
            {
                /* A manifest name that is already expected for another component of
                   the same name can only be that component's resx; the rest are
                   matched by file name alone. */
                var taken = OtherComponentsResourceNames(SimpleName(typeName), typeName,
                                                         files, projectDir, rootNamespace,
                                                         resourcesPath);

                // Files whose bundle name is expected by a same-named component elsewhere are
                // removed before the fallback by file name, so `Admin/Foo.razor` never opens the
                // resx that `Shop/Foo.razor` expects.
                match = OnlyResxNamed(ordered.Where(f => !taken.Contains(BundleName(f))),
                                      SimpleName(typeName));
            }

            // Match may be null here; the expected name is still returned so the caller can show
            // what was looked for.
            return new ResxLocation(match, typeName, expected, null);
        }

        /* The expected resource names of the *other* components in the project that
           share this component's simple name but resolve to a different full type
           name: a resx with one of those names belongs to them, not to this one. */
        private static HashSet<string> OtherComponentsResourceNames(
            string simpleName, string fullTypeName, IEnumerable<string> files,
            string projectDir, string rootNamespace, string resourcesPath)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var markups = files.Where(f => string.Equals(
                Path.GetFileName(f), simpleName + ".razor", StringComparison.OrdinalIgnoreCase));
            foreach (var markup in markups)
            {
                var codeFile = markup + ".cs";
                var ns = ComponentNamespace(markup, File.ReadAllText(markup),
                                            File.Exists(codeFile) ? File.ReadAllText(codeFile) : null,
                                            projectDir, rootNamespace);
                var typeResolved = ns + "." + simpleName;
                if (string.Equals(typeResolved, fullTypeName, StringComparison.OrdinalIgnoreCase))
                    continue;

                taken.Add(ExpectedResourceName(typeResolved, rootNamespace, resourcesPath));
            }

            return taken;
        }

        /* The <c>.resx</c> carrying the neutral resources of its bundle: drop the
           culture it carries, if any (`Foo.de-DE.resx` -> `Foo.resx`). Any other
           dotted suffix stays: `Login.Resources.resx` is the neutral bundle *of*
           bundle `Login.Resources`, not `Login` plus a culture; so does
           `strings.mine.resx`. */
        private static string WithoutCulture(string resxPath)
        {
            // A neutral file, including one with a non-culture dotted suffix, is returned
            // unchanged.
            if (IsNeutral(resxPath)) return resxPath;

            var simpleName = Path.GetFileNameWithoutExtension(resxPath);
            // Only the last dotted part is dropped, so `Foo.Bar.de-DE.resx` becomes
            // `Foo.Bar.resx`.
            return Path.Combine(Path.GetDirectoryName(resxPath),
                                simpleName.Substring(0, simpleName.LastIndexOf('.')) + ".resx");
        }

        public static IEnumerable<(string Type, string Name)> FindLocalizers(string text)
        {
            return LocalizerDeclaration.Matches(text)
                .Cast<Match>()
                .Select(m => (m.Groups["type"].Value, m.Groups["name"].Value));
        }

        /// <summary>
        /// The localizer used under the caret; failing that, one whose type is named
        /// like the component, else the first one declared.
        /// </summary>
        public static (string Type, string Name)? ChooseLocalizer(
            IReadOnlyList<(string Type, string Name)> localizers,
            string caretLineText, int? caretColumn, string componentName)
        {
            // An empty or missing caret line skips the usage search and goes straight to the
            // default choice.
            var fromUsage = string.IsNullOrEmpty(caretLineText)
                ? null
                : PickByCaret(LocalizerUsages(caretLineText, localizers).ToList(), caretColumn)?.Localizer;

            return fromUsage ?? DefaultLocalizer(localizers, componentName);
        }

        private static (string Type, string Name)? DefaultLocalizer(
            IReadOnlyList<(string Type, string Name)> localizers, string componentName)
        {
            foreach (var localizer in localizers)
                if (SimpleName(localizer.Type) == componentName) return localizer;

            // An empty list yields null.
            return localizers.Count > 0 ? localizers[0] : null;
        }

        /// <summary>
        /// The usage, of whatever kind, that a <paramref name="caretColumn"/> falls in, or
        /// else the one nearest to it; with no column, the first one on the line.
        /// </summary>
        private static Usage PickByCaret(IReadOnlyList<Usage> usages, int? caretColumn)
        {
            // The stable sort by start keeps ties in the distance ordering in line order, so two
            // usages both at distance 0 or equally far resolve to the one further left.
            var ordered = usages.OrderBy(u => u.Start);

            // Distance is zero when the column lies within [Start, End], inclusive at the end so a
            // caret just after `]` still counts; for example with a usage at 4..12, column 15
            // scores 3 and column 2 scores 2.
            return caretColumn is { } column
                ? ordered.OrderBy(u =>
                    column < u.Start ? u.Start - column :
                    column > u.End ? column - u.End : 0).FirstOrDefault()
                : ordered.FirstOrDefault();
        }

        private static Usage FirstUsage(IEnumerable<Usage> usages) =>
            usages.OrderBy(u => u.Start).FirstOrDefault();

        /// <summary>
        /// <c>C[…</c> (or <c>@C[…</c>) for each declared localizer <c>C</c>, spanning up to
        /// the closing <c>]</c>, with that localizer as the usage's own.
        /// </summary>
        private static IEnumerable<Usage> LocalizerUsages(
            string text, IEnumerable<(string Type, string Name)> localizers)
        {
            foreach (var localizer in localizers)
            {
                // The lookbehind keeps `other.L[` and `xL[` from counting as a use of `L`; an
                // optional `@` covers Razor's inline expression form.
                var usagePattern = @"(?<![\w.])@?" + Regex.Escape(localizer.Name) + @"\s*\[";
                foreach (var m in Regex.Matches(text, usagePattern).Cast<Match>())
                    yield return new Usage(m.Index, UsageEnd(text, m.Index + m.Length), localizer, null);
            }
        }

        /// <summary>
        /// <c>Qualifier.Name.Member</c> for each generated resource class <c>Name</c>: the
        /// candidates are the classes of that name whose namespace is the qualifier or
        /// ends with it (all of them when there is no qualifier).
        /// </summary>
        private static IEnumerable<Usage> ResourceClassUsages(
            string text, IReadOnlyList<ResourceClass> classes)
        {
            foreach (var sameName in classes.GroupBy(c => c.Name))
            {
                // The qualifier is any chain of dotted identifiers written before the class name,
                // possibly empty; the lookbehind forces it to start at a word boundary so it is
                // captured whole.
                var usagePattern = @"(?<![\w.])(?<qualifier>(?:[A-Za-z_]\w*\.)*)" +
                                   Regex.Escape(sameName.Key) + @"\.(?<member>[A-Za-z_]\w*)";
                foreach (var m in Regex.Matches(text, usagePattern).Cast<Match>())
                {
                    var member = m.Groups["member"].Value;
                    // `Strings.resx` or `Strings.Designer` in the text names the file, not a
                    // resource member, so it is no usage.
                    if (member == "resx" || member == "Designer") continue;

                    var qualifier = m.Groups["qualifier"].Value.TrimEnd('.');
                    // A qualifier matches the whole namespace or a trailing dotted part of it:
                    // with namespace `App.Resources`, qualifier `Resources` matches and `ources`
                    // does not.
                    var visible = sameName
                        .Where(c => qualifier.Length == 0 ||
                                    c.Namespace == qualifier ||
                                    /* the trailing part of the namespace */
                                    c.Namespace.EndsWith("." + qualifier, StringComparison.Ordinal))
                        .ToList();
                    // A qualifier that rules out every class of this name makes the text no usage
                    // at all.
                    if (visible.Count > 0)
                        yield return new Usage(m.Index, m.Index + m.Length, null, visible);
                }
            }
        }

        /// <summary>
        /// Every generated (<c>StronglyTypedResourceBuilder</c>) <c>*.Designer.cs</c> that
        /// has its <c>.resx</c> beside it.
        /// </summary>
        private static IEnumerable<ResourceClass> FindResourceClasses(IEnumerable<string> files)
        {
            foreach (var file in files.Where(f =>
                         f.EndsWith(".Designer.cs", StringComparison.OrdinalIgnoreCase)))
            {
                var fileName = Path.GetFileName(file);
                var name = fileName.Substring(0, fileName.Length - ".Designer.cs".Length);
                var resx = Path.Combine(Path.GetDirectoryName(file), name + ".resx");
                if (!File.Exists(resx)) continue;

                var text = File.ReadAllText(file);
                // Only generator output counts; a hand-written `.Designer.cs` next to a resx of
                // the same name is skipped.
                if (!text.Contains("StronglyTypedResourceBuilder")) continue;

                var m = CSharpNamespace.Match(text);
                // Only the first `namespace` line is taken; a file without one gives the global
                // namespace, shown by FullName as the bare class name.
                yield return new ResourceClass(name, m.Success ? m.Groups["ns"].Value : "", resx);
            }
        }

        /// <summary>
        /// One generated bundle: its <c>.resx</c>; when the usage could be any of several
        /// bundles, no file but a note listing all of them.
        /// </summary>
        private static ResxLocation ForResourceClass(IReadOnlyList<ResourceClass> classes)
        {
            if (classes.Count == 1)
                return new ResxLocation(classes[0].ResxPath, classes[0].FullName, classes[0].FullName, null);

            // The list is never empty here: both callers only pass lists with at least one class.
            var name = classes[0].Name;
            return new ResxLocation(null, name, name,
                                    name + " could be any of " +
                                    string.Join(", ", classes.Select(c => c.FullName)) +
                                    ", so it can't tell which resx to open.");
        }

        /// <summary>
        /// The position just after the first <c>]</c> following the opening <c>[</c>, or
        /// the end of the line when there is none.
        /// </summary>
        private static int UsageEnd(string line, int afterOpeningBracket)
        {
            var close = line.IndexOf(']', afterOpeningBracket);
            return close >= 0 ? close + 1 : line.Length;
        }

        /* ------------------------------------------------------------------ */
        /*  Resource name -> .resx path                                          */
        /* ------------------------------------------------------------------ */

        /// <summary>
        /// The manifest resource name a <c>.resx</c> gets: the root namespace plus its
        /// path relative to the project directory, dotted.
        /// </summary>
        public static string ManifestName(string resxPath, string projectDir, string rootNamespace)
        {
            var rel = MakeRelative(projectDir, resxPath);
            // Assumes the path ends in `.resx`; every caller passes such a path.
            rel = rel.Substring(0, rel.Length - ".resx".Length);

            var parts = rel.Split(new[] {'/', '\\'}, StringSplitOptions.RemoveEmptyEntries)
                           .Select(SanitizeIdentifier);
            var rest = string.Join(".", parts);

            // For `C:\P\Pages\Foo.resx` in project `C:\P` with root `App`, this gives
            // `App.Pages.Foo`.
            return rootNamespace + "." + rest;
        }

        /// <summary>
        /// The resource name expected for a localizer's type: its full name without the
        /// root namespace, placed under the root namespace and the <c>ResourcesPath</c>
        /// (if any).
        /// </summary>
        public static string ExpectedResourceName(string fullTypeName, string rootNamespace,
                                                  string resourcesPath)
        {
            // A type outside the root namespace keeps its full name, so `Other.Foo` under root
            // `App` expects `App.Other.Foo`.
            var rest = fullTypeName.StartsWith(rootNamespace + ".", StringComparison.Ordinal)
                ? fullTypeName.Substring(rootNamespace.Length + 1)
                : fullTypeName;

            var root = string.IsNullOrWhiteSpace(resourcesPath)
                ? rootNamespace
                : rootNamespace + "." + resourcesPath.Trim('/', '\\', '.').Replace('/', '.').Replace('\\', '.');

            return root + "." + rest;
        }

        /// <summary>
        /// The project's <c>ResourcesPath</c>, read off the first code file that sets it,
        /// <c>Program.cs</c> and <c>Startup.cs</c> first.
        /// </summary>
        private static string FindResourcesPath(IEnumerable<string> files)
        {
            var candidates = files
                .Where(f => f.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f) == "Program.cs" || Path.GetFileName(f) == "Startup.cs" ? 0 : 1);

            foreach (var file in candidates)
            {
                var m = ResourcesPathSetting.Match(File.ReadAllText(file));
                if (m.Success) return m.Groups["path"].Value;
            }

            return null;
        }

        /// <summary>
        /// Whether a <c>.resx</c> carries no culture and is therefore the bundle's
        /// neutral file. A dotted suffix is a culture only when it looks like one and
        /// the runtime knows it as a real culture.
        /// </summary>
        public static bool IsNeutral(string resxPath)
        {
            var simpleName = Path.GetFileNameWithoutExtension(resxPath);
            var dot = simpleName.LastIndexOf('.');
            if (dot < 0) return true;

            var suffix = simpleName.Substring(dot + 1);
            // The pattern filters first so that names like `Resources` or `mine` never reach the
            // culture lookup.
            if (!CultureSuffix.IsMatch(suffix)) return true;

            try
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo(suffix);
                // The invariant culture, custom cultures, and names the runtime only echoes back
                // or reports as unknown are treated as ordinary parts of the file name rather than
                // cultures.
                return culture.Equals(System.Globalization.CultureInfo.InvariantCulture) ||
                       (culture.CultureTypes & System.Globalization.CultureTypes.UserCustomCulture) != 0 ||
                       string.Equals(culture.EnglishName, suffix, StringComparison.OrdinalIgnoreCase) ||
                       culture.EnglishName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                // A suffix the runtime rejects is part of the bundle name.
                return true;
            }
        }

        /// <summary>
        /// The first <c>.resx</c> named <paramref name="simpleName"/> (or ending in
        /// <c>.simpleName</c>), but only while all of them belong to a single bundle;
        /// guessing one of several is worse than admitting it cannot be found.
        /// </summary>
        private static string OnlyResxNamed(IEnumerable<string> resxFiles, string simpleName)
        {
            var matches = resxFiles.Where(f =>
            {
                var name = Path.GetFileNameWithoutExtension(WithoutCulture(f));
                return string.Equals(name, simpleName, StringComparison.OrdinalIgnoreCase) ||
                       name.EndsWith("." + simpleName, StringComparison.OrdinalIgnoreCase);
            }).ToList();

            // Several matches of one bundle, such as the neutral file and its cultures, still
            // count as one; two different bundles give null rather than a guess.
            if (matches.Select(WithoutCulture)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .Count() != 1)
                return null;

            // Input order is kept, so with neutral files sorted first this is the neutral resx
            // when it exists.
            return matches[0];
        }

        private static string ComponentName(string razorFilePath)
        {
            return Path.GetFileNameWithoutExtension(razorFilePath);
        }

        private static string SimpleName(string typeName)
        {
            var dot = typeName.LastIndexOf('.');
            return dot < 0 ? typeName : typeName.Substring(dot + 1);
        }

        /// <summary>
        /// A localizer's type name with its namespace: as written when already qualified;
        /// else this component's namespace when it names this component; else that of this
        /// project's <c>.razor</c> of that name; else that of a <c>.cs</c> of that name; else
        /// the root namespace.
        /// </summary>
        private static string ResolveTypeName(string typeName, string componentName,
                                              string razorFilePath, string razorText,
                                              string codeBehindText, string projectDir,
                                              string rootNamespace, IReadOnlyList<string> files)
        {
            // A dotted name is taken as already qualified and is not looked up further.
            if (typeName.Contains('.')) return typeName;

            if (typeName == componentName)
                return ComponentNamespace(razorFilePath, razorText, codeBehindText, projectDir, rootNamespace) + "." + typeName;

            // The first same-named `.razor` in enumeration order is used; others of that name are
            // ignored here.
            var markup = files.FirstOrDefault(f => string.Equals(
                Path.GetFileName(f), typeName + ".razor", StringComparison.OrdinalIgnoreCase));
            if (markup != null)
            {
                var codeFile = markup + ".cs";
                return ComponentNamespace(markup, File.ReadAllText(markup),
                                          File.Exists(codeFile) ? File.ReadAllText(codeFile) : null,
                                          projectDir, rootNamespace) + "." + typeName;
            }

            var classFile = files.FirstOrDefault(f => string.Equals(
                Path.GetFileName(f), typeName + ".cs", StringComparison.OrdinalIgnoreCase));
            if (classFile != null)
            {
                var m = CSharpNamespace.Match(File.ReadAllText(classFile));
                if (m.Success) return m.Groups["ns"].Value + "." + typeName;
            }

            // A type found in no file is assumed to sit directly under the root namespace.
            return rootNamespace + "." + typeName;
        }

        /// <summary>
        /// A Razor component's namespace: `@namespace` in its own markup (or the
        /// namespace of its own `.cs`), else the nearest `_Imports.razor`'s plus the
        /// folder path below it, else <c>rootNamespace</c> plus the component's folder
        /// path.
        /// </summary>
        public static string ComponentNamespace(string razorFilePath, string razorText,
                                                string codeBehindText, string projectDir, string rootNamespace)
        {
            // An `@namespace` directive in the component overrides every inferred namespace.
            var here = RazorNamespaceDirective.Match(razorText);
            if (here.Success) return here.Groups["ns"].Value;

            if (codeBehindText != null)
            {
                var fromCode = CSharpNamespace.Match(codeBehindText);
                if (fromCode.Success) return fromCode.Groups["ns"].Value;
            }

            var componentDir = Path.GetDirectoryName(razorFilePath);
            foreach (var imports in ImportsFiles(razorFilePath, projectDir))
            {
                var m = RazorNamespaceDirective.Match(File.ReadAllText(imports));
                if (m.Success)
                    return Combine(m.Groups["ns"].Value, NamespaceSuffix(Path.GetDirectoryName(imports), componentDir));
            }

            // A component at `C:\P\Pages\Admin` with root `App` gets `App.Pages.Admin`; one in the
            // project folder gets `App`.
            return Combine(rootNamespace, NamespaceSuffix(projectDir, componentDir));
        }

        /// <summary>
        /// The `_Imports.razor` files that apply to this component — its own folder
        /// up to the project's — nearest first; the walk stops at the project
        /// directory.
        /// </summary>
        private static IEnumerable<string> ImportsFiles(string razorFilePath, string projectDir)
        {
            // Separators are trimmed so the length test below compares the project directory
            // itself, not a trailing slash.
            var root = Path.GetFullPath(projectDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var dir = Path.GetDirectoryName(Path.GetFullPath(razorFilePath));
            // The walk ends when the directory becomes shorter than the project directory, so
            // imports above the project are never applied.
            while (dir != null && dir.Length >= root.Length)
            {
                var imports = Path.Combine(dir, "_Imports.razor");
                if (File.Exists(imports) &&
                    !string.Equals(Path.GetFullPath(imports), Path.GetFullPath(razorFilePath), StringComparison.OrdinalIgnoreCase))
                    yield return imports;

                dir = Path.GetDirectoryName(dir);
            }
        }

        /* ------------------------------------------------------------------ */
        /*  csproj / RootNamespace                                              */
        /* ------------------------------------------------------------------ */

        /// <summary>
        /// The nearest <c>.csproj</c> at or above the file: resources live in one
        /// project, so its directory bounds the whole search.
        /// </summary>
        private static string FindProjectFile(string filePath)
        {
            // The first directory holding any `.csproj` wins; with several there, the first
            // enumerated is taken.
            for (var dir = Path.GetDirectoryName(Path.GetFullPath(filePath)); dir != null; dir = Path.GetDirectoryName(dir))
            {
                var projFile = SafeEnumerateFiles(dir, "*.csproj").FirstOrDefault();
                if (projFile != null) return projFile;
            }

            return null;
        }

        /// <summary>
        /// The project's <c>RootNamespace</c>; failing that, the first one set in a
        /// <c>Directory.Build.props</c> above it, then <c>AssemblyName</c>, then the
        /// project's file name. Each dotted part is made a valid identifier.
        /// </summary>
        public static string GetRootNamespace(string projectFile)
        {
            var text = File.ReadAllText(projectFile);

            // A value referencing an MSBuild property (`$(`) cannot be evaluated here and counts
            // as unset.
            var rootNamespace = PropertyValue(RootNamespaceProperty, text);
            if (rootNamespace == null)
            {
                // `Directory.Build.props` files are tried nearest first.
                rootNamespace = DirectoryBuildProps(projectFile)
                    .Select(props => PropertyValue(RootNamespaceProperty, File.ReadAllText(props)))
                    .FirstOrDefault(value => value != null) ??
                    PropertyValue(AssemblyNameProperty, text) ??
                    Path.GetFileNameWithoutExtension(projectFile);
            }

            // Each dotted part is sanitized, so `My-App.2d` becomes `My_App._2d`.
            var parts = rootNamespace.Split('.').Select(SanitizeIdentifier);
            return string.Join(".", parts);
        }

        private static string PropertyValue(Regex property, string text)
        {
            var match = property.Match(text);
            // Both property regexes name their group `ns`, so one reader serves both.
            return match.Success && !match.Groups["ns"].Value.Contains("$(")
                ? match.Groups["ns"].Value
                : null;
        }

        private static IEnumerable<string> DirectoryBuildProps(string projectFile)
        {
            for (var dir = Path.GetDirectoryName(Path.GetFullPath(projectFile)); dir != null; dir = Path.GetDirectoryName(dir))
            {
                var props = Path.Combine(dir, "Directory.Build.props");
                if (File.Exists(props)) yield return props;
            }
        }

        private static IEnumerable<string> SafeEnumerateFiles(string dir, string pattern)
        {
            // The listing is materialized inside the try so that access errors surface here, not
            // during later enumeration.
            try { return Directory.EnumerateFiles(dir, pattern).ToList(); }
            catch (IOException) { return Array.Empty<string>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        private static IEnumerable<string> SafeEnumerateDirectories(string dir)
        {
            try { return Directory.EnumerateDirectories(dir).ToList(); }
            catch (IOException) { return Array.Empty<string>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Enumerates the project's files without following reparse points, descending
        /// into the build output and package caches, or entering nested projects.
        /// </summary>
        private static IEnumerable<string> EnumerateProjectFiles(string projectDir)
        {
            var pending = new Stack<string>();
            pending.Push(projectDir);

            while (pending.Count > 0)
            {
                var dir = pending.Pop();

                // Files of a directory are yielded before its subdirectories are pushed;
                // depth-first order comes from the stack.
                foreach (var file in SafeEnumerateFiles(dir, "*"))
                    yield return file;

                foreach (var subDir in SafeEnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(subDir);
                    if (SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    // A directory whose attributes cannot be read is treated as a link and
                    // skipped.
                    if (IsLink(subDir)) continue;
                    /* a project nested in the folder is another project's */
                    if (SafeEnumerateFiles(subDir, "*.csproj").Any()) continue;

                    pending.Push(subDir);
                }
            }
        }

        private static bool IsLink(string dir)
        {
            try
            {
                return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /* ------------------------------------------------------------------ */
        /*  Path helpers                                                        */
        /* ------------------------------------------------------------------ */

        private static string NamespaceSuffix(string baseDir, string dir)
        {
            var rel = MakeRelative(baseDir, dir);

            var parts = rel.Split(new[] {'/', '\\'}, StringSplitOptions.RemoveEmptyEntries)
                           .Select(SanitizeIdentifier);
            return string.Join(".", parts);
        }

        private static string Combine(string ns, string suffix)
        {
            return suffix.Length == 0 ? ns : ns + "." + suffix;
        }

        private static string SanitizeIdentifier(string part)
        {
            // Dots are kept, so a folder named `a.b` adds two namespace parts.
            var clean = new string(part.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' ? c : '_').ToArray());
            // An identifier cannot start with a digit, so `2021` becomes `_2021`; an empty part
            // stays empty.
            return clean.Length > 0 && char.IsDigit(clean[0]) ? "_" + clean : clean;
        }

        /// <summary>
        /// Path of <paramref name="path"/> relative to <paramref name="baseDir"/>;
        /// <c>""</c> when they are the same directory, and just the file name when
        /// it lies outside. Compared case-insensitively.
        /// </summary>
        private static string MakeRelative(string baseDir, string path)
        {
            // A trailing separator is added so `C:\Proj` is not taken as a prefix of
            // `C:\Project2`.
            var baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var pathFull = Path.GetFullPath(path);

            var comparison = StringComparison.OrdinalIgnoreCase;

            // The same directory, with or without a trailing separator, yields an empty relative
            // path.
            if (string.Equals(pathFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                              baseFull, comparison))
                return string.Empty;

            // A path outside the base directory falls back to its file name alone.
            return pathFull.StartsWith(baseFull, comparison) ? pathFull.Substring(baseFull.Length) : Path.GetFileName(pathFull);
        }
    }
}
