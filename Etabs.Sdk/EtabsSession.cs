using System;
using System.Collections.Generic;
using ETABSv1;

namespace Etabs.Sdk
{
    /// <summary>The open ETABS model the controls of a run work on (ctx.Etabs): its cSapModel and
    /// its database tables.</summary>
    public class EtabsSession
    {
        readonly cOAPI _app;

        public cSapModel SapModel { get; private set; }

        EtabsSession(cOAPI app) { _app = app; SapModel = app.SapModel; }

        /// <summary>Starts ETABS through the API's helper and opens the model file.</summary>
        public static EtabsSession Open(string modelPath)
        {
            cHelper helper = new Helper();
            cOAPI app = helper.CreateObjectProgID("CSI.ETABS.API.ETABSObject");
            if (app.ApplicationStart() != 0) throw new InvalidOperationException("ETABS did not start");
            if (app.SapModel.File.OpenFile(modelPath) != 0)
            {
                app.ApplicationExit(false);
                throw new InvalidOperationException("ETABS could not open the model " + modelPath);
            }
            return new EtabsSession(app);
        }

        /// <summary>Closes ETABS without saving, when the session started it.</summary>
        public void Close()
        {
            if (_app != null) _app.ApplicationExit(false);
        }

        /// <summary>A database table in the present units; throws for a table the model lacks.</summary>
        public Table GetTable(string tableName)
        {
            string[] fieldKeyList = null, fields = null, data = null;
            int version = 0, records = 0;
            if (SapModel.DatabaseTables.GetTableForDisplayArray(tableName, ref fieldKeyList, "", ref version, ref fields, ref records, ref data) != 0)
                throw new InvalidOperationException("The model has no table \"" + tableName + "\"");
            return new Table(fields, records, data);
        }

        /// <summary>The names of the tables the model has data for.</summary>
        public IList<string> GetTableNames()
        {
            int n = 0; string[] keys = null, names = null; int[] importType = null;
            if (SapModel.DatabaseTables.GetAvailableTables(ref n, ref keys, ref names, ref importType) != 0)
                throw new InvalidOperationException("ETABS did not list the model's tables");
            return new List<string>(keys ?? new string[0]);
        }

        /// <summary>Runs the model's analysis.</summary>
        public void RunAnalysis()
        {
            if (SapModel.Analyze.RunAnalysis() != 0) throw new InvalidOperationException("The analysis did not run");
        }
    }
}
