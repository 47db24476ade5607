/*
 * Collects the per-file outcomes of a save batch and renders a report: a counts line, a blank
 * line, then one line per item in list order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdmAddin.Core
{
    /// <summary>
    /// Итог сохранения партии: что записано, что упало, и почему — для
    /// структурированного сообщения пользователю.
    /// </summary>
    public class SaveBatchResult
    {
        public List<SaveBatchItemResult> Items { get; } = new List<SaveBatchItemResult>();

        /// <summary>
        /// Both counts rescan Items on every read, so they always match the current list contents.
        /// </summary>
        public int SavedCount { get { return Items.Count(i => i.Success); } }
        public int FailedCount { get { return Items.Count(i => !i.Success); } }

        public string BuildSummary()
        {
            var sb = new StringBuilder();
            // The failure clause is added only when FailedCount > 0; for example, 3 saved and 0
            // failed gives just "Сохранено объектов: 3".
            sb.AppendLine($"Сохранено объектов: {SavedCount}"
                + (FailedCount > 0 ? $", с ошибкой: {FailedCount}" : ""));
            sb.AppendLine();
            foreach (var item in Items)
                sb.AppendLine((item.Success ? "OK" : "ОШИБКА") + "  " + item.FileName + ": " + item.Message);
            return sb.ToString();
        }
    }

    public class SaveBatchItemResult
    {
        public string FileName { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
