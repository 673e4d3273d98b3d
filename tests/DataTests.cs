/*
 * Checks the reference-data pages: holiday lists per group and language, a database check page,
 * layout categories by client type or language, and layouts filtered by status. Each test fetches
 * a page through Web.Get, parses the XML answer or reads its result code with Web.Result, and
 * asserts on elements and attributes. The layout test first inserts its own rows with Db.Scalar so
 * it has known data to find among whatever else the database holds.
 */
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>Pages that read reference data through the SQL Server stand-in.</summary>
public class DataTests
{
    [Fact]
    public async Task HolidaysOfGroupInLanguage()
    {
        // The groups list carries a trailing comma, so "US," must parse to the single group US;
        // the language parameter selects the localized holiday name, while englishName stays the
        // same for matching.
        XElement holidays = XElement.Parse(await Web.Get("Holiday.aspx?groups=US,&language=fr"));
        XElement group = Assert.Single(holidays.Elements("group"));
        Assert.Equal("US", group.Element("id").Value);
        XElement newYear = group.Elements("holiday").First(h => h.Element("englishName").Value == "New Year's Day");
        Assert.Equal("Jour de l'An", newYear.Element("name").Value);
        Assert.Equal("1", newYear.Element("month").Value);
        // A holiday flagged as calculated has no fixed date, so the page is expected to leave out
        // its month element.
        XElement calculated = group.Elements("holiday").First(h => h.Element("isCalculated").Value == "True");
        Assert.Null(calculated.Element("month"));
    }

    [Fact]
    public async Task HolidaysOfAllGroupsOrErrorForBadGroups()
    {
        XElement all = XElement.Parse(await Web.Get("Holiday.aspx"));
        Assert.Contains(all.Elements("group"), g => g.Element("id").Value == "CA");
        Assert.Contains(all.Elements("group"), g => g.Element("id").Value == "US");
        // Group ids are matched by case here: lowercase "us" gives a different result code than
        // the unknown group "ZZ," below.
        Assert.Equal("9", Web.Result(await Web.Get("Holiday.aspx?groups=us")));
        Assert.Equal("3", Web.Result(await Web.Get("Holiday.aspx?groups=ZZ,")));
    }

    [Fact]
    public async Task DatabaseCheckConnects()
    {
        Assert.Contains("Database Connection Successful", await Web.Get("Server/blarg.aspx"));
    }

    [Fact]
    public async Task LayoutCategoriesOfTypeOrAll()
    {
        XElement book = XElement.Parse(await Web.Get("GetLayoutCategories.aspx?clientTypeID=101"));
        Assert.All(book.Elements("LayoutCategory"), c => Assert.Equal("101", (string)c.Attribute("clientTypeID")));
        Assert.Contains(book.Elements("LayoutCategory"), c => (string)c.Attribute("name") == "One photo");
        // A client type that is not a number gives result code 2 instead of an XML list.
        Assert.Equal("2", Web.Result(await Web.Get("GetLayoutCategories.aspx?clientTypeID=abc")));

        // Without clientTypeID this page lists the categories of every type, so type 102 appears
        // next to 101, named in the requested language.
        XElement french = XElement.Parse(await Web.Get("LayoutCategories.aspx?lang=fr"));
        Assert.Contains(french.Elements("LayoutCategory"), c => (string)c.Attribute("name") == "Une photo");
        Assert.Contains(french.Elements("LayoutCategory"), c => (string)c.Attribute("clientTypeID") == "102");
    }

    [Fact]
    public async Task LayoutsByStatusWithRatioOfSubType()
    {
        // The "N" format gives 32 hex digits without hyphens, a name unique enough to pick this
        // test's layout out of rows left by other runs.
        string name = Guid.NewGuid().ToString("N");
        // Both rows bind the same XML through $1; only the 'W' row should come back for status=W,
        // which the Single call below enforces.
        Db.Scalar("INSERT INTO mdslayouts (type, clienttypeid, status, layoutxml) VALUES (2, 101, 'W', XMLPARSE(DOCUMENT $1)), (1, 101, 'Q', XMLPARSE(DOCUMENT $1))",
            $"<layout name=\"{name}\"><well /></layout>");
        XElement layouts = XElement.Parse(await Web.Get("Server/Services/Layouts/GetLayoutsByStatus.aspx?clientTypeId=101&status=W"));
        XElement layout = layouts.Elements("layout").Single(l => (string)l.Attribute("name") == name);
        Assert.Equal("W", (string)layout.Attribute("status"));
        // The ratio is computed by the page from data other than the inserted XML, which holds no
        // size; the test only pins its value.
        Assert.Equal("1.2941", (string)layout.Attribute("ratio"));
        Assert.NotNull(layout.Element("well"));
    }
}
