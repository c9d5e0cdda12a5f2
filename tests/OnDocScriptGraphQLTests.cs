/*
 * Tests that run GraphQL scripts through OnDocScriptGraphQL against a local GraphQL server and the
 * ondoc MariaDB database. RunScript builds a three-line script and calls rungraphql on a new or
 * reused instance. The QUERYResult layout decides the output: field@Column pairs and StoredProc:
 * fill resultdatatable, while SingleString: fills resultstring. Separate tests cover run, which
 * keeps the raw reply, and ToXml.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace OnDocScriptGraphQL.Tests
{
    /// <summary>
    /// Needs what start.sh starts: the GraphQL stand-in of stubs/graphql and MariaDB with the
    /// database ondoc and the procedure partners_from_json.
    /// </summary>
    public class OnDocScriptGraphQLTests
    {
        private static readonly string uri = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("GRAPHQL_PORT") ?? "4000") + "/graphql";
        private const string connectionstring = "Server=localhost;Database=ondoc;User ID=ondoc;Password=ondoc";

        /// <summary>
        /// Passing ql lets one test chain several runs on one instance and check that state from
        /// earlier runs does not carry over.
        /// </summary>
        private static async Task<OnDocScriptGraphQL> RunScript(string query, string layout, string partnernr = "", OnDocScriptGraphQL ql = null)
        {
            ql = ql ?? new OnDocScriptGraphQL();
            // Each of the URI, QUERY and QUERYResult entries sits on its own line, joined by
            // Environment.NewLine.
            string script = "URI=" + uri + Environment.NewLine + "QUERY=" + query + Environment.NewLine + "QUERYResult=" + layout;
            await ql.rungraphql(script, partnernr, connectionstring);
            return ql;
        }
        private static string[][] Rows(DataTable dt)
        {
            // Every cell goes through ToString, so a numeric nr such as 1 is compared as "1".
            return dt.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v.ToString()).ToArray()).ToArray();
        }

        [Fact]
        public async Task TableLayoutGivesEachRowItsOwnValues()
        {
            // Each comma-separated pair maps a reply field to the column name after the @.
            OnDocScriptGraphQL ql = await RunScript("{ partners { name city } }", "name@Name,city@City");
            Assert.Equal(new[] { "Name", "City" }, ql.resultdatatable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { new[] { "Anna", "Bern" }, new[] { "Beat", "Chur" } }, Rows(ql.resultdatatable));
        }

        [Fact]
        public async Task SingleStringGivesTheFirstRowsFirstValue()
        {
            OnDocScriptGraphQL ql = await RunScript("{ partners { name city } }", "SingleString:name");
            Assert.Equal("Anna", ql.resultstring);
        }

        [Theory]
        [InlineData("2", "Beat")]
        [InlineData("9", "")]
        public async Task PartnerNumberIsPutIntoTheQuery(string partnernr, string name)
        {
            // The partner number replaces &&Partnernr&& in the query, and the test expects an
            // unknown number such as 9 to give an empty string.
            OnDocScriptGraphQL ql = await RunScript("{ partner(nr: \"&&Partnernr&&\") { name } }", "SingleString:name", partnernr);
            Assert.Equal(name, ql.resultstring);
        }

        [Fact]
        public async Task StoredProcGetsTheReplyAsJsonAndGivesItsRows()
        {
            OnDocScriptGraphQL ql = await RunScript("{ partners { nr name city } }", "StoredProc:partners_from_json");
            Assert.Equal(new[] { new[] { "1", "Anna", "Bern" }, new[] { "2", "Beat", "Chur" } }, Rows(ql.resultdatatable));
        }

        [Fact]
        public async Task ASecondRunOnTheSameInstanceGivesOnlyItsOwnResult()
        {
            OnDocScriptGraphQL ql = await RunScript("{ partners { name city } }", "SingleString:name");
            // The StoredProc run must clear the resultstring left by the SingleString run before
            // it.
            await RunScript("{ partners { nr name city } }", "StoredProc:partners_from_json", "", ql);
            Assert.Equal("", ql.resultstring);
            await RunScript("{ partners { name city } }", "name@Name,city@City", "", ql);
            Assert.Equal(new[] { new[] { "Anna", "Bern" }, new[] { "Beat", "Chur" } }, Rows(ql.resultdatatable));
            // An unknown partner must leave resultdatatable empty rather than keeping the rows
            // from the previous run.
            await RunScript("{ partner(nr: \"&&Partnernr&&\") { name } }", "SingleString:name", "9", ql);
            Assert.Empty(ql.resultdatatable.Rows);
        }

        [Fact]
        public async Task RunKeepsTheServersReply()
        {
            OnDocScriptGraphQL ql = new OnDocScriptGraphQL();
            await ql.run(uri, "{ partners { name } }");
            // jsonstring holds the server's reply text exactly as received.
            Assert.Equal("{\"data\":{\"partners\":[{\"name\":\"Anna\"},{\"name\":\"Beat\"}]}}", ql.qldata.jsonstring);
        }

        [Fact]
        public void ToXmlWritesTheWholeDataSet()
        {
            DataSet ds = new DataSet("Result");
            DataTable dt = ds.Tables.Add("Partner");
            dt.Columns.Add("Name");
            dt.Rows.Add("Anna");
            // The output must parse as XML, and it holds a Name element for the single row.
            XDocument xml = XDocument.Parse(new OnDocScriptGraphQL().ToXml(ds));
            Assert.Equal("Anna", xml.Descendants("Name").Single().Value);
        }
    }
}
