/*
 * Writes parts of a configuration and an event log to Excel workbooks through EPPlus, and reads
 * the startup table back in. Each export builds a new in-memory package with one named sheet, puts
 * centered headers at the top, fills rows below, and saves to the given path. The import looks the
 * startup sheet up by the same name the export gives it, so a renamed sheet is not found. It
 * parses every address pair before changing the configuration. If any attach fails, it detaches
 * the pairs already applied and rethrows.
 */
using System;
using ConfiguratorBKU3200D.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// All members are static and no state is kept between calls, so each export or import stands
    /// alone.
    /// </summary>
    class ConfigurationDataExportImport
    {
        /// <summary>
        /// Наименование листа с таблицей запсуков
        /// </summary>
        private const string WORKSHEET_NAME = "Таблица запусков";

        /// <summary>
        /// Наименование листа с сисмиными событиями
        /// </summary>
        private const string EVENTS_WORKSHEET_NAME = "События";

        /// <summary>
        /// Наименование листа с истемом, зонами, дренчерами
        /// </summary>
        private const string VIRTUAL_AREAS_WORKSHEET_NAME = "Области, зоны и дренчеры";

        /// <summary>
        /// Начальная строка, с которой записываем в Excel таблицу запусков
        /// </summary>
        private const int WORKSHEET_START_ROW = 1;

        /// <summary>
        /// Начальный столбец, с которой записываем в Excel таблицу запусков
        /// </summary>
        private const int WORKSHEET_START_COLUMN = 1;

        /// <summary>
        /// Выполняет экспорт таблицы запусков из конфигурации
        /// </summary>
        /// <param name="configuration">Конфигурация</param>
        /// <param name="file">Полный пусть к файлу, куда выполнить экспорт</param>
        public static void ExportStartupTableToExcel(IConfiguration configuration, string file)
        {
            // The package lives in memory until SaveAs, so nothing is written to disk if an
            // exception occurs while filling cells.
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(WORKSHEET_NAME);

                worksheet.Cells[WORKSHEET_START_ROW, 1].Value = "Инициатор";
                worksheet.Cells[WORKSHEET_START_ROW, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[WORKSHEET_START_ROW, 2].Value = "Запускаемые";
                worksheet.Cells[WORKSHEET_START_ROW, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                // Data starts on the row after the header, and the column is reset to the first
                // one for every new sensor row.
                int row = WORKSHEET_START_ROW + 1;
                int column = WORKSHEET_START_COLUMN;

                // Обработка привязок датчиков
                foreach (var mainSensor in configuration.Sensors.Where(i => i.CountSlaveSensors > 0))
                {
                    // Each row holds the main sensor address and then its attached sensors in the
                    // following columns, so a sensor with two slaves fills columns 1–3. Sensors
                    // without slaves are filtered out and get no row, so rows vary in width.
                    worksheet.Cells[row, column++].Value = mainSensor.Address;
                    foreach (var slaveSensor in mainSensor.SlaveSensors)
                        worksheet.Cells[row, column++].Value = slaveSensor.Address;

                    row++;
                    column = WORKSHEET_START_COLUMN;
                }

                FileInfo fi = new FileInfo(file);
                package.SaveAs(fi);
            }
        }

        /// <summary>
        /// Выполняет импорт таблицы запусков
        /// </summary>
        /// <param name="configuration">Конфигурация</param>
        /// <param name="file">Полный пусть к файлу, откуда выполнить импорт</param>
        public static void ImportStartupTableFromExcel(IConfiguration configuration, string file)
        {
            // Pairs are collected first so that any parse failure throws before the configuration
            // is touched.
            var addingPairs = new List<KeyValuePair<DeviceAddress, DeviceAddress>>();

            using (ExcelPackage package = new ExcelPackage(new FileInfo(file)))
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets[WORKSHEET_NAME];

                // The loop skips the header row and runs to the last used row of the sheet.
                for (int row = WORKSHEET_START_ROW + 1; row <= worksheet.Dimension.End.Row; row++)
                {
                    var header = worksheet.Cells[row, WORKSHEET_START_COLUMN].Value;
                    // A row with an empty first cell is skipped, together with any addresses to
                    // its right.
                    if (header != null)
                    {
                        // A cell that holds no address, such as a number, makes FromString throw
                        // before any change is made.
                        DeviceAddress attachTo = DeviceAddress.FromString(
                            header.ToString().Trim(), false);
                        // Reading a row stops at its first empty cell. For cells A, B, empty, D,
                        // only B is attached to A.
                        for (int column = WORKSHEET_START_COLUMN + 1;
                            column <= worksheet.Dimension.End.Column && worksheet.Cells[row, column].Value != null;
                            column++)
                        {
                            DeviceAddress attached = DeviceAddress.FromString(
                                worksheet.Cells[row, column].Value.ToString().Trim(), 
                                false);
                            // The same main address is repeated in one pair per attached sensor,
                            // in column order.
                            addingPairs.Add(new KeyValuePair<DeviceAddress, DeviceAddress>(attachTo, attached));
                        }
                    }
                }
            }

            // Only pairs that were actually attached are recorded, so a rollback undoes exactly
            // what this call changed.
            var addedParis = new List<KeyValuePair<DeviceAddress, DeviceAddress>>();
            try
            {
                foreach (var pair in addingPairs)
                {
                    // The pair is recorded only after AttachSensorToSensor returns, so the pair
                    // that failed is not detached.
                    configuration.AttachSensorToSensor(pair.Key, pair.Value);
                    addedParis.Add(pair);
                }
            }
            catch
            {
                // обработка исключения - удаление добавленных записей
                foreach (var pair in addedParis)
                    configuration.DetachSensorToSensor(pair.Key, pair.Value);

                // A bare throw keeps the original exception and its stack trace for the caller
                // after the rollback.
                throw;
            }
        }

        /// <summary>
        /// Выполняет экспорт системных событий в Excel
        /// </summary>
        /// <param name="events">Системные события</param>
        /// <param name="file">Полный пусть к файлу, куда выполнить экспорт</param>
        public static void ExportSystemEventsToExcel(IEnumerable<SystemEvent> events, string file)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(EVENTS_WORKSHEET_NAME);

                // заголовки
                string[] headers =
                {
                    "ID",
                    "Описание",
                    "Свершение",
                    "Прибытие",
                    "Адрес",
                    "Зона",
                    "Пользователь",
                };

                // Headers fill row 1 from column 1 in array order, and the data columns below
                // follow the same order.
                int column = 1;
                foreach (var header in headers)
                {
                    worksheet.Cells[WORKSHEET_START_ROW, column].Value = header;
                    worksheet.Cells[WORKSHEET_START_ROW, column].Style.HorizontalAlignment 
                        = ExcelHorizontalAlignment.Center;
                    column++;
                }

                // записи
                int row = WORKSHEET_START_ROW + 1;
                // Each event becomes one row, and the events are enumerated only once.
                foreach (var evt in events)
                {
                    worksheet.Cells[row, 1].Value = evt.Id;
                    worksheet.Cells[row, 2].Value = evt.Description;
                    // Times are written as text, not as Excel dates. A null time leaves the cell
                    // empty because of the null-conditional call.
                    worksheet.Cells[row, 3].Value = evt.CreationDateTime?.ToString("dd-MM-yy HH:mm:ss");
                    worksheet.Cells[row, 4].Value = evt.ArrivalDateTime?.ToString("dd-MM-yy HH:mm:ss");
                    worksheet.Cells[row, 5].Value = evt.Address.ToString();
                    worksheet.Cells[row, 6].Value = evt.Zone;
                    worksheet.Cells[row, 7].Value = evt.User;

                    row++;
                }

                FileInfo fi = new FileInfo(file);
                package.SaveAs(fi);
            }
        }

        /// <summary>
        /// Выполняет экспорт отчета по структуре системы, зонам и дренчерам
        /// </summary>
        /// <param name="configuration">Конфигурация</param>
        /// <param name="file">Полный пусть к файлу, куда выполнить экспорт</param>
        public static void ExportVirtualAreas(IConfiguration configuration, string file)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                // Areas, zones and deluge groups share this one sheet, stacked vertically with a
                // blank row between sections.
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(VIRTUAL_AREAS_WORKSHEET_NAME);

                // Области
                string[] areasHeaders =
                {
                    "Область",
                    "Пуски",
                    "Описание"
                };

                int column = 1;
                foreach (var header in areasHeaders)
                {
                    worksheet.Cells[WORKSHEET_START_ROW, column].Value = header;
                    worksheet.Cells[WORKSHEET_START_ROW, column].Style.HorizontalAlignment
                        = ExcelHorizontalAlignment.Center;
                    column++;
                }

                // Area rows start right under the area header row.
                int row = WORKSHEET_START_ROW + 1;
                foreach (var area in configuration.Areas)
                {
                    worksheet.Cells[row, 1].Value = area.Number;
                    worksheet.Cells[row, 2].Value = area.NumberStarts;
                    worksheet.Cells[row, 3].Value = area.Description;

                    row++;
                }
                // This skips one row, leaving it blank. For example, three areas fill rows 2–4,
                // row 5 stays blank, and the zone header goes on row 6.
                row++;

                // Зоны
                string[] zonesHeaders =
                {
                    "Зона",
                    "Область",
                    "Задержка",
                    "Измененние задержки",
                    "Описание"
                };

                // The column is reset to 1 so the zone headers start at the left edge, on the
                // current row rather than WORKSHEET_START_ROW.
                column = 1;
                foreach (var header in zonesHeaders)
                {
                    worksheet.Cells[row, column].Value = header;
                    worksheet.Cells[row, column].Style.HorizontalAlignment
                        = ExcelHorizontalAlignment.Center;
                    column++;
                }
                // Zone data begins on the row after its header.
                row++;

                foreach (var zone in configuration.Zones)
                {
                    worksheet.Cells[row, 1].Value = zone.Number;
                    worksheet.Cells[row, 2].Value = zone.Area;
                    worksheet.Cells[row, 3].Value = zone.ExtinguishmentDelay;
                    worksheet.Cells[row, 4].Value = zone.ReductionDelay;
                    worksheet.Cells[row, 5].Value = zone.Description;

                    row++;
                }
                // This leaves another blank row before the deluge group header.
                row++;

                // Дренчерные группы
                string[] deluveHeaders =
                {
                    "Дренчерная группа",
                    "Описание"
                };

                column = 1;
                foreach (var header in deluveHeaders)
                {
                    worksheet.Cells[row, column].Value = header;
                    worksheet.Cells[row, column].Style.HorizontalAlignment
                        = ExcelHorizontalAlignment.Center;
                    column++;
                }
                // Deluge group rows begin under their header, with the number in column 1 and the
                // description in column 2.
                row++;

                foreach (var deluve in configuration.DelugeVeils)
                {
                    worksheet.Cells[row, 1].Value = deluve.Number;
                    worksheet.Cells[row, 2].Value = deluve.Description;

                    row++;
                }

                // The file is written only after all three sections are filled, since the row of
                // each section depends on how many rows the one before it used.
                FileInfo fi = new FileInfo(file);
                package.SaveAs(fi);
            }
        }

    }
}
