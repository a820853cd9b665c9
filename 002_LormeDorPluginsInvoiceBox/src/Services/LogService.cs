namespace LormeDor.Plugins.Invoicebox.Services
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using LormeDor.Plugins.Invoicebox.Extensions;

    /// <summary>
    /// Сервис по работе с логами.
    /// </summary>
    public class LogService
    {
        /// <summary>
        /// Получить указанное кол-во строк из файла логов.
        /// </summary>
        /// <param name="logQuantity">Кол-во строк.</param>
        /// <returns>Блок логов.</returns>
        public static List<string> GetLogs(int logQuantity = 40)
        {
            var logs = new List<string>();
            var fi = new FileInfo(InvoiceboxPlugin.PathToLogs);

            // FileShare.ReadWrite allows reading while another writer still holds the file open.
            using (var sr = new StreamReader(fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Splitting on '\r' and '\n' leaves an empty entry inside each CRLF; filtering
                // empties removes these and blank lines.
                logs = new List<string>(sr.ReadToEnd().Split(new[] { '\r', '\n' }).Where(x => !string.IsNullOrEmpty(x)).Last(logQuantity));
            }

            return logs;
        }
    }
}
