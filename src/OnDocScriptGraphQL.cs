/*
 * Runs a GraphQL query described by a small text script and turns the JSON reply into a DataTable,
 * a single string, or a stored procedure's result. rungraphql splits the script into endpoint,
 * result layout and query text, substitutes the partner number, and posts the query through run
 * and CallGraphQLAsync, which leave the raw reply in qldata.jsonstring. When the layout names a
 * stored procedure, the reply goes to that procedure. Otherwise ParseJson walks the reply and
 * collects the properties named in the layout into QLRESULTS, and rungraphql folds them into rows.
 * The parsed script parts and QLRESULTS live in instance fields shared by these steps, and each
 * run overwrites them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Data;
using System.Threading.Tasks;
using System.Xml;
using Database;

namespace OnDocScriptGraphQL
{
    public class OnDocScriptGraphQL
    {
        public string rstring { get; set; }
        public string sourcequery { get; set; } = "";
        /// <summary>
        /// Output for table results. It is replaced by an empty table at the start of each
        /// rungraphql run, then set from the built table or from the stored procedure's first
        /// table.
        /// </summary>
        public DataTable resultdatatable { get; set; } = new DataTable();
        /// <summary>
        /// Output when the layout requests SingleString: the text of the first cell of the first
        /// row. It stays empty otherwise.
        /// </summary>
        public string resultstring { get; set; } = "";

        /// <summary>
        /// Script parts parsed by rungraphql: the endpoint, the query text and the layout line.
        /// ParseJson also reads queryresult to choose which properties to collect.
        /// </summary>
        private string uri = "";
        private string query = "";
        private string queryresult = "";
        /// <summary>
        /// rungraphql's database call uses its own parameter of the same name, not this field.
        /// </summary>
        public string connectionstring = "";
        /// <summary>
        /// Holder for the raw JSON reply; jsonstring is set by run, CallGraphQLAsync and
        /// CallGraphQLAsync1.
        /// </summary>
        public class ql
        {
            public string jsonstring { get; set; }
            public string error { get; set; }
        }
        public ql qldata = new ql();
        /// <summary>
        /// Name/value pairs that ParseJson adds in depth-first document order. rungraphql relies on
        /// that order to group the values into rows.
        /// </summary>
        private List<resultdata> QLRESULTS = new List<resultdata>();
        private string qlqueryresult = "";
        public class resultdata
        {
            public string name { get; set; }
            public string value { get; set; }
            public resultdata(string name, string value)
            {
                this.name = name;
                this.value = value;
            }
        }
        /// <summary>
        /// Maps a JSON property name to the DataTable column title it fills. A layout entry without
        /// '@' uses the same text for both.
        /// </summary>
        public class TableColumns
        {
            public string columnname { get; set; }
            public string columntitle { get; set; }
            public TableColumns(string  columnname, string columntitle)
            {
                this.columnname = columnname;
                this.columntitle = columntitle;
            }
        }
        /// <summary>
        /// Walks the token depth-first. For each property whose name occurs anywhere in
        /// queryresult, it adds the pair and then descends into the value. Arrays are walked
        /// element by element, and scalars end the recursion. Because the test is a substring
        /// match, a name such as "id" is collected whenever "id" appears anywhere in the layout
        /// text. Object and array values are stored as their JSON text. The returned string is
        /// always empty, so the result exists only in QLRESULTS.
        /// </summary>
        private string ParseJson(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    foreach (JProperty child in token.Children<JProperty>())
                    {
                       if (queryresult.Contains(child.Name))
                        {
                            QLRESULTS.Add(new resultdata(child.Name, child.Value.ToString()));
                        }
                        ParseJson(child.Value);
                    }
                    break;
                case JTokenType.Array:
                    foreach (JToken child in token.Children())
                    {
                        ParseJson(child);
                    }
                    break;
                default:
                    break;
            }
            return ("");
        }
        /// <summary>
        /// Splits on the whole delimiter string and keeps empty entries.
        /// </summary>
        private string[] StringSplit(string StringToSplit, string Delimiter)
        {
            return StringToSplit.Split(new[] { Delimiter }, StringSplitOptions.None);
        }
        public async Task rungraphql(string iquery, string partnernr, string connectionstring)
        {
                bool iSingleString = false;
                string sStoredProc = "";
                query = "";
                // Each run starts from empty results, so nothing of an earlier run on this instance
                // carries over.
                QLRESULTS.Clear();
                resultstring = "";
                resultdatatable = new DataTable();
                // Drops the script marker so it does not end up in the query text.
                iquery = iquery.Replace("&OnDocGraphQL", "");
                // Each directive must sit on its own line, separated by Environment.NewLine. With
                // other line endings the script stays a single line, and the first matching
                // directive takes all of it.
                string[] lines = StringSplit(iquery, Environment.NewLine);
                foreach (string line in lines)
                {
                    if (line.Contains("URI="))
                    {
                        uri = line.Replace("URI=", "");
                    }
                    else
                    {
                        if (line.Contains("QUERYResult="))
                        {
                            queryresult = line.Replace("QUERYResult=", "");
                        }
                        else
                        {
                            // Lines other than URI= and QUERYResult= are joined with no separator,
                            // so the query must not rely on line breaks between tokens.
                            query = query + line;
                        }
                    }
                }
                // With a StoredProc: prefix, the rest of the layout line is the procedure name.
                // For example, "StoredProc:dbo.p" gives sStoredProc "dbo.p".
                if (queryresult.Contains("StoredProc:"))
                {
                    queryresult = queryresult.Replace("StoredProc:", "");
                    sStoredProc = queryresult;
                }
                if (queryresult.Contains("SingleString"))
                {
                    iSingleString = true;
                    queryresult = queryresult.Replace("SingleString:", "");
                }
                query = query.Replace("QUERY=", "");
                query = query.Replace("Type:GraphQL", "");
                // Replaces the &&Partnernr&& placeholder in the query text with the caller's
                // partner number.
                query = query.Replace("&&Partnernr&&", partnernr);
                await run(uri, query);
                string jsonString = qldata.jsonstring;
                if (sStoredProc != "")
                {
                    // The whole reply goes to the procedure as the @json parameter. Only its first
                    // result table is kept, and the method returns before any layout parsing.
                    DB db = new DB(connectionstring);
                    db.clear_parameter();
                    db.add_parameter("@json", jsonString);
                    db.Get_Tabledata(sStoredProc, true, false, null);
                    resultdatatable = db.dsdaten.Tables[0].Copy();
                    db = null;
                    return;
                }
                // The layout is a comma-separated list of name@title or plain name entries. For
                // example, "id@ID,name@Name" gives columns ID and Name, filled from the properties
                // id and name. The first entry acts as the row key.
                string[] layoutentries = queryresult.Split(',');
                List<TableColumns> columns = new List<TableColumns>();
                DataTable dt = new DataTable();
                foreach (string entry in layoutentries)
                {
                    string[] parts = entry.Split('@');
                    if (parts.Length > 1)
                    {
                        columns.Add(new TableColumns(parts[0], parts[1]));
                    }
                    else
                    {
                        columns.Add(new TableColumns(parts[0], parts[0]));
                    }
                }
                foreach (TableColumns column in columns)
                {
                    dt.Columns.Add(column.columntitle);
                }
                // Throws if the reply is not a JSON object.
                JObject content = JObject.Parse(jsonString);
                ParseJson(content);
                // A value for the first layout column starts a new row, and once anything has
                // matched, the row built so far is added first. For example, the pairs id=1,
                // name=a, id=2, name=b give the rows (1,a) and (2,b). Other names fill every
                // column with that name, so a repeated name overwrites the earlier value in the
                // same row.
                int matches = 0;
                DataRow dr = dt.NewRow();
                foreach (resultdata result in QLRESULTS)
                {
                    if (queryresult.Contains(result.name))
                    {
                        if (result.name == columns[0].columnname)
                        {
                            if (matches > 0)
                            {
                                dt.Rows.Add(dr);
                                dr = dt.NewRow();
                            }
                            dr[columns[0].columntitle] = result.value;
                        }
                        else
                        {
                            foreach (TableColumns column in columns)
                            {
                                if (column.columnname == result.name)
                                {
                                    dr[column.columntitle] = result.value;
                                }
                            }
                        }
                        matches++;
                    }
                }
                // The last row is always added, so a reply with no matching properties still
                // yields one empty row.
                dt.Rows.Add(dr);
                dt.AcceptChanges();
                if (iSingleString)
                {
                    // With SingleString, the value of the layout's first column in the first row
                    // is returned.
                    resultstring = dt.Rows[0][0].ToString();
                }
                else
                {
                    resultdatatable = dt.Copy();
                }
                dt = null;
        }
        /// <summary>
        /// new Uri throws on a malformed or relative address. The reply is stored in
        /// qldata.jsonstring.
        /// </summary>
        public async Task run(string uri, string query)
        {
            qldata.jsonstring = await CallGraphQLAsync(new Uri(uri), HttpMethod.Post, query);
        }
        private async void Graph2()
        {
        }
        /// <summary>
        /// Serializes the DataSet with XmlSerializer into an in-memory stream and decodes the bytes
        /// as UTF-8 text.
        /// </summary>
        public string ToXml(DataSet ds)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DataSet));
                    xmlSerializer.Serialize(streamWriter, ds);
                    return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
        }
        /// <summary>
        /// Sends a POST with the body {"query": ...}, and the method and variables parameters are
        /// not used. Each call creates a new HttpClient. The request is cancelled after 3000 ms,
        /// which surfaces as an exception from PostAsync rather than as a status code.
        /// </summary>
        private async Task<string> CallGraphQLAsync(Uri endpoint, HttpMethod method, string query, object variables = default)
        {
            var requestBody = new { query = query };
            string jsonContent = JsonConvert.SerializeObject(requestBody);
            using (HttpClient httpClient = new HttpClient())
            {
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                var cts = new System.Threading.CancellationTokenSource();
                cts.CancelAfter(3000);
                HttpResponseMessage response = await httpClient.PostAsync(endpoint, content, cts.Token);

                if (response.IsSuccessStatusCode)
                {
                    qldata.jsonstring = await response.Content.ReadAsStringAsync();
                    return (qldata.jsonstring);
                }
                else
                {
                    // Non-success statuses raise an exception that names the status, as no JSON
                    // reply came.
                    throw new HttpRequestException($"Fehler: {response.StatusCode}", null, response.StatusCode);
                }
            }
        }
        /// <summary>
        /// Strips the outer braces and wraps the properties in a rootNode object, so
        /// DeserializeXmlNode gets a single root element. For example, {"a":1} becomes
        /// {"rootNode":{"a":1}}. DataSet.ReadXml then loads that XML in the given mode, and the
        /// default Auto mode infers tables from the element structure.
        /// </summary>
        private static DataSet ReadDataFromJson(string jsonString, XmlReadMode mode = XmlReadMode.Auto)
        {
            jsonString = @"{ ""rootNode"": {" + jsonString.Trim().TrimStart('{').TrimEnd('}') + @"} }";

            var xmlDocument = JsonConvert.DeserializeXmlNode(jsonString);
            var dataSet = new DataSet();

            dataSet.ReadXml(new XmlNodeReader(node: xmlDocument), mode);

            return dataSet;

        }
        /// <summary>
        /// Client reused by CallGraphQLAsync1 across calls on this instance.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Sends the given method with a body holding query and variables. Any failure is caught
        /// and yields an empty string, including a reply whose media type is not exactly
        /// application/json.
        /// </summary>
        private async Task<string> CallGraphQLAsync1(Uri endpoint, HttpMethod method, string query, object variables = default)
        {
            var content = new StringContent(SerializeGraphQLCall(query, variables), Encoding.UTF8, "application/json");
            var httpRequestMessage = new HttpRequestMessage
            {
                Method = method,
                Content = content,
                RequestUri = endpoint,
            };
            try
            {
                // Errors from adding the Accept header are swallowed, so the request is still
                // sent.
                httpRequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }
            catch (Exception)
            {
            }
            try
            {
                // ConfigureAwait(true) resumes on the captured context, while the body read below
                // does not.
                using (var response = await _httpClient.SendAsync(httpRequestMessage).ConfigureAwait(true))
                {
                    if (response?.Content.Headers.ContentType?.MediaType == "application/json")
                    {
                        var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        qldata.jsonstring = responseString;
                        return responseString;
                    }
                    else
                    {
                        throw new ApplicationException($"Unable to contact '{endpoint}': {response.StatusCode} - {response.ReasonPhrase}");
                    }
                }


            }
            catch (Exception)
            {
                return ("");
            }

        }
        /// <summary>
        /// Property names come from the parameter names. For example, query "{ a }" with null
        /// variables serializes as {"query":"{ a }","variables":null}.
        /// </summary>
        private string SerializeGraphQLCall(string query, object variables)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            var serializer = new JsonSerializer();
            serializer.Serialize(sw, new { query, variables });
            return sb.ToString();
        }
    }
}
