/*
 * Deserialization shape for a JSON range: its address, its cell, row and column counts, its
 * starting indexes, and its text and values as rows of cells.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class ManualWorkbookRange
    {
        [JsonPropertyName("address")]
        public string Address { get; set; }

        [JsonPropertyName("addressLocal")]
        public string AddressLocal { get; set; }

        /// <summary>
        /// Counts and indexes are nullable, so a missing field stays null instead of reading as 0.
        /// </summary>
        [JsonPropertyName("cellCount")]
        public int? CellCount { get; set; }

        [JsonPropertyName("columnCount")]
        public int? ColumnCount { get; set; }

        [JsonPropertyName("columnIndex")]
        public int? ColumnIndex { get; set; }

        [JsonPropertyName("rowCount")]
        public int? RowCount { get; set; }

        [JsonPropertyName("rowIndex")]
        public int? RowIndex { get; set; }

        /// <summary>
        /// The cells are typed object, so System.Text.Json fills them with JsonElement values. An
        /// absent field keeps the empty list.
        /// </summary>
        [JsonPropertyName("text")]
        public List<List<object>> Text { get; set; } = new List<List<object>>();

        [JsonPropertyName("values")]
        public List<List<object>> Values { get; set; } = new List<List<object>>();
    }
}
