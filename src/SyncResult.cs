/*
 * Holds the counts from one sync and turns them into a single summary line: "Всё актуально" when
 * nothing was written or removed, otherwise the non-zero counts joined with commas.
 */
using System.Collections.Generic;

namespace SBGModLauncher
{
    /// <summary>Итог одной синхронизации — для строки состояния и MessageBox.</summary>
    sealed class SyncResult
    {
        public int  Downloaded;
        public int  Written;
        public int  Removed;
        public long Bytes;

        public string Summary
        {
            get
            {
                if (Written == 0 && Removed == 0) return "Всё актуально";

                var parts = new List<string>();
                if (Written > 0)    parts.Add("обновлено файлов: " + Written);
                if (Removed > 0)    parts.Add("удалено: " + Removed);
                // The download size is shown only when Downloaded is non-zero, even if Bytes was
                // set.
                if (Downloaded > 0) parts.Add("скачано " + Fmt.Size(Bytes));
                return "Готово — " + string.Join(", ", parts);
            }
        }
    }
}
