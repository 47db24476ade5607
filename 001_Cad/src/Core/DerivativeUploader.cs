/*
 * Exports the document's derivatives into a fresh temporary folder under a unique GUID name, then
 * uploads each one in three sequential calls: request an upload URL, send the file to storage, and
 * confirm with its SHA-256. A failure for one derivative is recorded as a note and does not stop
 * the others. The folder is deleted in every case, and the returned suffix lists what was uploaded
 * and what failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdmAddin.Api;

namespace PdmAddin.Core
{
    /// <summary>Создаёт производные файлы сохранённой версии средствами CAD и выгружает их в PDM.</summary>
    public static class DerivativeUploader
    {
        /// <summary>
        /// Экспортирует производные документа во временную папку и выгружает каждую к версии.
        /// Возвращает добавку к сообщению «Версия N сохранена в PDM»: «; производные: STEP, PDF»
        /// и что создать не удалось.
        /// </summary>
        public static async Task<string> UploadAsync(ApiClient api, ICadDocument doc, Guid fileId, int versionNumber,
            string pdmName, DerivativeOptions options)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "PdmAddin", "derivatives", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var notes = new List<string>();
            var uploaded = new List<string>();
            try
            {
                // Export problems go into the same notes list as upload failures. A null result is
                // treated as an empty list.
                List<ExportedDerivative> exported = doc.ExportDerivatives(pdmName, tempDir, options, notes)
                    ?? new List<ExportedDerivative>();
                foreach (ExportedDerivative d in exported)
                {
                    string label = options.Rules?.LabelOf(d.Kind) ?? d.Kind;
                    try
                    {
                        // The confirm call needs the DerivativeId from this response. The hash is
                        // taken from the local file, which still exists until the finally block
                        // runs.
                        var resp = await api.RequestDerivativeUploadUrlAsync(fileId, versionNumber, d.Kind, d.ConfigName, d.SizeBytes)
                            .ConfigureAwait(false);
                        await api.UploadToS3Async(resp.UploadUrl, d.LocalPath).ConfigureAwait(false);
                        await api.ConfirmDerivativeUploadAsync(resp.DerivativeId, PdmService.ComputeSha256(d.LocalPath))
                            .ConfigureAwait(false);
                        uploaded.Add(label);
                        Logger.Log($"DerivativeUploader: {d.Kind} выгружен для '{pdmName}' v{versionNumber}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"DerivativeUploader: выгрузка {d.Kind} для '{pdmName}' не удалась", ex);
                        notes.Add(label + " не выгружен: " + ex.Message);
                    }
                }
            }
            finally
            {
                // Deletion errors are swallowed so that a locked temporary file cannot replace the
                // upload result with an exception.
                try { Directory.Delete(tempDir, true); } catch { /* временная папка */ }
            }

            foreach (string note in notes) Logger.Log("DerivativeUploader: " + note);
            string result = uploaded.Count > 0 ? "; производные: " + string.Join(", ", uploaded) : "";
            // For example, if STEP uploads and PDF fails, the result is "; производные: STEP; не
            // созданы: PDF не выгружен: …".
            if (notes.Count > 0) result += "; не созданы: " + string.Join("; ", notes);
            return result;
        }
    }
}
