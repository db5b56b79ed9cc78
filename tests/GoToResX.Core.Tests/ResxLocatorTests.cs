/*
 * Tests ResxLocator against small projects on disk. Each test builds a TempProject, writes razor,
 * resx, code-behind, imports or csproj files into it, then calls Locate or one of the static
 * helpers and checks the resx path, type name, expected manifest name and note. The first group
 * covers whole lookups and each helper; the second covers the rules those lookups rely on, such as
 * where localizers are declared and which fallbacks apply.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GoToResX.Core.Tests
{
    public class ResxLocatorTests
    {
        /// <summary>
        /// Written as Program.cs, so the locator sees a ResourcesPath of Resources. Tests without
        /// it, such as the resource-class ones, expect names with no Resources segment.
        /// </summary>
        private const string Program = "options.ResourcesPath = \"Resources\";";

        /* ------------------------------------------------------------------ */
        /*  The jobs                                                            */
        /* ------------------------------------------------------------------ */

        [Fact]
        public void LocalizerUsageUnderTheCaretGivesItsNeutralResx()
        {
            using var p = new TempProject();
            p.Write("Program.cs", Program);
            var neutral = p.Write("Resources/Pages/Index.resx");
            // A culture-specific sibling, written so the assertion below shows that the neutral
            // file is chosen over it.
            p.Write("Resources/Pages/Index.de-DE.resx");

            var found = p.Locate("Pages/Index.razor",
                                 "@inject IStringLocalizer<Index> L\n<h1>@L[\"Title\"]</h1>\n",
                                 "<h1>@L[\"Title\"]</h1>");

            Assert.Equal(neutral, found.ResxPath);
            // The root namespace Root plus the folder Pages gives the type name, and the
            // ResourcesPath segment is inserted after the root to give the expected name.
            Assert.Equal("Root.Pages.Index", found.TypeName);
            Assert.Equal("Root.Resources.Pages.Index", found.ExpectedName);
            Assert.Null(found.Note);
        }

        [Fact]
        public void ResourceClassUsageUnderTheCaretGivesItsResx()
        {
            using var p = new TempProject();
            p.WriteResourceClass("Properties", "Strings", "Root.Properties");

            var found = p.Locate("Pages/Index.razor", "<p>@Properties.Strings.Hello</p>\n",
                                 "<p>@Properties.Strings.Hello</p>");

            Assert.Equal(Path.Combine(p.Dir, "Properties", "Strings.resx"), found.ResxPath);
            // Unlike localizer lookups, the expected name equals the class's full name, with no
            // Resources segment.
            Assert.Equal("Root.Properties.Strings", found.TypeName);
            Assert.Equal("Root.Properties.Strings", found.ExpectedName);
        }

        [Fact]
        public void WithoutAUsageTheComponentsLocalizerOrTheComponentIsTaken()
        {
            using var p = new TempProject();
            p.Write("Program.cs", Program);
            var index = p.Write("Resources/Pages/Index.resx");
            var other = p.Write("Resources/Pages/Other.resx");

            // With an empty caret line and two injected localizers, Index is expected even though
            // Shared is declared first, because Index matches the component's own name.
            var named = p.Locate("Pages/Index.razor",
                                 "@inject IStringLocalizer<Shared> S\n@inject IStringLocalizer<Index> L\n", "");
            Assert.Equal("Root.Pages.Index", named.TypeName);
            Assert.Equal(index, named.ResxPath);

            // With no localizer at all, the component's own type is used.
            var none = p.Locate("Pages/Other.razor", "<p>plain</p>\n", "");
            Assert.Equal("Root.Pages.Other", none.TypeName);
            Assert.Equal(other, none.ResxPath);
        }

        [Fact]
        public void AFileInNoProjectGivesNull()
        {
            // A null projectXml leaves the folder without a csproj.
            using var p = new TempProject(null);

            Assert.Null(p.Locate("Index.razor", "@L[\"Title\"]\n", "@L[\"Title\"]"));
        }

        [Fact]
        public void LocalizersAreFoundInBothFormsAndChosenByTheCaret()
        {
            // The expected tuples show that global:: and a trailing ? are stripped, that a
            // primary-constructor parameter counts as well as @inject, and that IHtmlLocalizer
            // counts as well as IStringLocalizer.
            Assert.Equal(new[] {("App.Pages.Index", "L"), ("Shared", "T")},
                         ResxLocator.FindLocalizers(
                             "@inject IStringLocalizer<global::App.Pages.Index>? L\n" +
                             "public class Foo(IHtmlLocalizer<Shared> T)\n").ToArray());

            var localizers = new[] {("Index", "A"), ("Shared", "B")};
            const string line = "@A[\"x\"] and @B[\"y\"]";
            // Column 14 is the "[" after "@B" (characters 12 and 13), so B's usage is under the
            // caret.
            Assert.Equal("B", ResxLocator.ChooseLocalizer(localizers, line, 14, "Index")?.Name);
            // Column 8 falls on "and", after A's usage, which ends at column 6, and before B's,
            // and A is expected.
            Assert.Equal("A", ResxLocator.ChooseLocalizer(localizers, line, 8, "Index")?.Name);
        }

        [Fact]
        public void NamespacesComeFromTheProjectAndTheFolders()
        {
            using var p = new TempProject("<Project><PropertyGroup><RootNamespace>My-App.2d</RootNamespace></PropertyGroup></Project>");

            // The hyphen becomes an underscore, and the segment starting with a digit gets a
            // leading underscore.
            Assert.Equal("My_App._2d", ResxLocator.GetRootNamespace(Path.Combine(p.Dir, "Root.csproj")));
            // Root "App" plus the folders between the project and the file, Pages/Admin, gives the
            // namespace.
            Assert.Equal("App.Pages.Admin",
                         ResxLocator.ComponentNamespace(p.Write("Pages/Admin/Foo.razor"), "", null, p.Dir, "App"));
        }

        [Fact]
        public void ResourcesAreNamedByPathCultureAndResourcesPath()
        {
            Assert.False(ResxLocator.IsNeutral("Foo.de-DE.resx"));
            Assert.True(ResxLocator.IsNeutral("Login.Resources.resx"));
            Assert.True(ResxLocator.IsNeutral("strings.mine.resx"));
            // Only the recognized culture de-DE makes a file non-neutral; "Resources", "mine" and
            // "abc" are treated as parts of the base name.
            Assert.True(ResxLocator.IsNeutral("Foo.abc.resx"));

            var dir = Path.Combine(Path.GetTempPath(), "P");
            Assert.Equal("App.Pages.Foo", ResxLocator.ManifestName(Path.Combine(dir, "Pages", "Foo.resx"), dir, "App"));
            Assert.Equal("App.Resources.Pages.Foo", ResxLocator.ExpectedResourceName("App.Pages.Foo", "App", "Resources"));
            // With a null ResourcesPath, "Other.Foo" gets the root namespace prefixed and no
            // Resources segment.
            Assert.Equal("App.Other.Foo", ResxLocator.ExpectedResourceName("Other.Foo", "App", null));
        }

        /* ------------------------------------------------------------------ */
        /*  The rules the jobs rest on                                          */
        /* ------------------------------------------------------------------ */

        [Fact]
        public void LocalizersAreDeclaredInTheCodeBehindAndInImportsAbove()
        {
            using var p = new TempProject();
            p.Write("Program.cs", Program);
            // The code-behind's namespace Root.Custom replaces the folder-derived Root.Pages, so
            // the lookup goes to Resources/Custom.
            p.Write("Pages/Foo.razor.cs",
                    "namespace Root.Custom\n{\n    public partial class Foo { [Inject] IStringLocalizer<Foo> L { get; set; } }\n}\n");
            // An @inject in an _Imports.razor above the page is visible to it, giving Root.Shared.
            p.Write("_Imports.razor", "@inject IStringLocalizer<Shared> S\n");
            var foo = p.Write("Resources/Custom/Foo.resx");
            var shared = p.Write("Resources/Shared.resx");

            var fromCode = p.Locate("Pages/Foo.razor", "@L[\"x\"]\n", "@L[\"x\"]");
            Assert.Equal("Root.Custom.Foo", fromCode.TypeName);
            Assert.Equal(foo, fromCode.ResxPath);

            var fromImports = p.Locate("Pages/Foo.razor", "@S[\"x\"]\n", "@S[\"x\"]");
            Assert.Equal("Root.Shared", fromImports.TypeName);
            Assert.Equal(shared, fromImports.ResxPath);
        }

        [Fact]
        public void ResourceClassUsagesWinAndAreNarrowedByTheirQualifier()
        {
            using var p = new TempProject();
            p.WriteResourceClass("Properties", "Strings", "Root.Properties");
            p.WriteResourceClass("Other", "Strings", "Root.Other");
            const string markup = "@inject IStringLocalizer<Index> L\n";

            // Column 12 is inside "Other" in "@Other.Strings.Hello", so the resource class beats
            // the localizer L, and the qualifier selects Root.Other.Strings over
            // Root.Properties.Strings.
            var qualified = p.Locate("Pages/Index.razor", markup, "@L[\"a\"] @Other.Strings.Hello", 12);
            Assert.Equal(Path.Combine(p.Dir, "Other", "Strings.resx"), qualified.ResxPath);

            // An unqualified class name matching two generated classes yields no path, and the
            // note lists both candidates.
            var ambiguous = p.Locate("Pages/Index.razor", markup, "@Strings.Hello");
            Assert.Null(ambiguous.ResxPath);
            Assert.Contains("Root.Properties.Strings", ambiguous.Note);
            Assert.Contains("Root.Other.Strings", ambiguous.Note);

            p.Write("Pages/Notes.resx");
            // This Designer file lacks the StronglyTypedResourceBuilder line that
            // WriteResourceClass writes, and the expected result is the localizer's type rather
            // than Root.Pages.Notes.
            p.Write("Pages/Notes.Designer.cs", "namespace Root.Pages { class Notes { } }\n");
            Assert.Equal("Root.Pages.Index", p.Locate("Pages/Index.razor", markup, "@Notes.Text").TypeName);
        }

        [Fact]
        public void WithoutALocalizerTheFirstResourceClassUsageIsTaken()
        {
            using var p = new TempProject();
            p.WriteResourceClass("Properties", "Strings", "Root.Properties");
            p.WriteResourceClass("Texts", "Labels", "Root.Texts");
            p.Write("Pages/Bar.razor.cs", "class Bar { string T => Labels.Title; }\n");

            var fromMarkup = p.Locate("Pages/Foo.razor", "<p>@Properties.Strings.A @Texts.Labels.B</p>\n", "");
            // The first usage in the markup wins: Properties.Strings comes before Texts.Labels.
            Assert.Equal("Root.Properties.Strings", fromMarkup.TypeName);

            var fromCode = p.Locate("Pages/Bar.razor", "<p>plain</p>\n", "");
            // The markup has no usage, so the Labels usage in Bar.razor.cs decides.
            Assert.Equal("Root.Texts.Labels", fromCode.TypeName);
        }

        [Fact]
        public void TheFileNameFallbackSkipsOtherComponentsAndAmbiguousBundles()
        {
            using var p = new TempProject();
            p.Write("Program.cs", Program);
            // Resources/Pages/Index.resx does not exist, so the fallback searches by file name. It
            // excludes obj and Lib, which has its own csproj, leaving only this file.
            var byHand = p.Write("Texts/Index.resx");
            p.Write("Resources/Shop/Foo.resx");
            // Another component named Foo exists, so Resources/Shop/Foo.resx is taken as belonging
            // to it and Admin/Foo gets no path.
            p.Write("Shop/Foo.razor");
            p.Write("Texts/Bar.resx");
            p.Write("Other/Bar.resx");
            p.Write("obj/Index.resx");
            p.Write("Lib/Lib.csproj", "<Project />");
            p.Write("Lib/Index.resx");

            Assert.Equal(byHand, p.Locate("Pages/Index.razor", "", "").ResxPath);
            Assert.Null(p.Locate("Admin/Foo.razor", "", "").ResxPath);

            var ambiguous = p.Locate("Pages/Bar.razor", "", "");
            Assert.Null(ambiguous.ResxPath);
            // Two Bar.resx files make the match ambiguous, but the expected name is still
            // reported.
            Assert.Equal("Root.Resources.Pages.Bar", ambiguous.ExpectedName);
        }

        [Fact]
        public void TheRootNamespaceFallsBackToPropsAssemblyNameAndFileName()
        {
            using var p = new TempProject(null);
            // The RootNamespace here is an unresolved property reference, so the value from
            // Directory.Build.props beside it is expected instead.
            var unset = p.Write("A/Web.csproj", "<Project><PropertyGroup><RootNamespace>$(Name)</RootNamespace></PropertyGroup></Project>");
            p.Write("A/Directory.Build.props", "<Project><PropertyGroup><RootNamespace>FromProps</RootNamespace></PropertyGroup></Project>");
            var assembly = p.Write("B/Web.csproj", "<Project><PropertyGroup><AssemblyName>FromAssembly</AssemblyName></PropertyGroup></Project>");
            var plain = p.Write("C/Web.App.csproj", "<Project />");

            Assert.Equal("FromProps", ResxLocator.GetRootNamespace(unset));
            Assert.Equal("FromAssembly", ResxLocator.GetRootNamespace(assembly));
            // With neither property set, the csproj file name without its extension is used.
            Assert.Equal("Web.App", ResxLocator.GetRootNamespace(plain));
        }

        [Fact]
        public void AComponentsNamespaceComesFromItsDirectiveOrItsImports()
        {
            using var p = new TempProject();
            p.Write("Pages/_Imports.razor", "@namespace Site.Views\n");
            var foo = p.Write("Pages/Admin/Foo.razor");

            // The file's own @namespace is taken as-is, with no folder appended.
            Assert.Equal("Mine", ResxLocator.ComponentNamespace(foo, "@namespace Mine\n", null, p.Dir, "Root"));
            // The @namespace from Pages/_Imports.razor applies, and the folder Admin below that
            // imports file is appended.
            Assert.Equal("Site.Views.Admin", ResxLocator.ComponentNamespace(foo, "", null, p.Dir, "Root"));
        }
    }
}
