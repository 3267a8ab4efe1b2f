// Stands in for the task-automation host's variable engine: the dataset variable and its catalog entry.
using System.Collections.Generic;
using System.Linq;

namespace AutoMate.VariableEngine
{
    public class DatasetVariableCatalogEntryParameters
    {
        public string SQLQuery { get; set; }
        public string Datasource { get; set; }
        public int RowsAffected { get; set; }
    }

    public class DatasetVariable
    {
        public DatasetVariableCatalogEntryParameters CatalogEntry { get; set; }
        public List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();

        public override string ToString()
        {
            return string.Join("\n", Rows.Select(r => string.Join(", ", r.Select(c => c.Key + "=" + c.Value))));
        }
    }
}
