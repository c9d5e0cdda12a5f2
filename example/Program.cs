using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Does the document system's part: runs a GraphQL script for a partner and prints the result.
    /// Arguments: the script file, the partner number and the connection string.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            OnDocScriptGraphQL.OnDocScriptGraphQL ql = new OnDocScriptGraphQL.OnDocScriptGraphQL();
            await ql.rungraphql(File.ReadAllText(args[0]), args[1], args[2]);
            if (ql.resultstring != "")
            {
                Console.WriteLine(ql.resultstring);
            }
            else
            {
                DataSet ds = new DataSet();
                ds.Tables.Add(ql.resultdatatable);
                Console.WriteLine(ql.ToXml(ds));
            }
        }
    }
}
