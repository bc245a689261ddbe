/*
 * Tests the data files the configurator reads and writes: the shipped event description list, the
 * parsing rules for semicolon-separated descriptions, the Excel export of system events, the
 * startup-table import's refusal of an address cell stored as a number, and the firmware checksum.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using OfficeOpenXml;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class DataFileTests
    {
        [Fact]
        public void ShippedEventDescriptionsLoad()
        {
            var repository = EventDescriptionRepository.Load("EventDescriptions.txt");

            Assert.True(repository.Contains(1));
            Assert.Equal("Пожар", repository.GetEventDescription(1).Description);
            // The loaded ids must already be in ascending order.
            Assert.Equal(repository.EventDescriptions.Select(i => i.Id).OrderBy(i => i), repository.EventDescriptions.Select(i => i.Id));
        }

        [Fact]
        public void EventDescriptionsSkipShortLinesAndDropThirdField()
        {
            var file = Path.GetTempFileName();
            // The first line has a padded description and an extra third field. The second line
            // has no separator. Only ids 7 and 9 should survive, with the padding trimmed.
            File.WriteAllText(file, "7; Открыта дверь ;лишнее\nбез разделителя\n9;Закрыта дверь\n", Encoding.UTF8);

            var repository = EventDescriptionRepository.Load(file);

            Assert.Equal(new[] { 7, 9 }, repository.EventDescriptions.Select(i => i.Id));
            Assert.Equal("Открыта дверь", repository.GetEventDescription(7).Description);
            File.Delete(file);
        }

        [Theory]
        [InlineData("1;Пожар\n1;Пожар\n")]
        [InlineData("Id;Описание\n1;Пожар\n")]
        public void EventDescriptionsFailOnDuplicateOrNonNumericId(string text)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text, Encoding.UTF8);

            // A repeated id or a header row with a non-numeric id must each make Load throw.
            Assert.ThrowsAny<Exception>(() => EventDescriptionRepository.Load(file));
            File.Delete(file);
        }

        [Fact]
        public void EventsExportToAnExcelSheet()
        {
            var file = Path.GetTempFileName() + ".xlsx";
            ConfigurationDataExportImport.ExportSystemEventsToExcel(new[]
            {
                new SystemEvent { Id = 17, Description = "Включение питания", Address = new DeviceAddress(0, 1, 2, 3),
                                  CreationDateTime = new DateTime(2024, 3, 15, 14, 29, 59), Zone = 300, User = 7 },
            }, file);

            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var sheet = package.Workbook.Worksheets["События"];
                Assert.Equal("ID", sheet.Cells[1, 1].Text);
                // The date is written as dd-MM-yy HH:mm:ss, the fourth column stays empty, and the
                // address appears in dotted form.
                Assert.Equal(new[] { "17", "Включение питания", "15-03-24 14:29:59", "", "0.1.2.3", "300", "7" },
                    Enumerable.Range(1, 7).Select(i => sheet.Cells[2, i].Text));
            }
            File.Delete(file);
        }

        [Fact]
        public void StartupTableImportNamesAnAddressCellStoredAsNumber()
        {
            var file = Path.GetTempFileName() + ".xlsx";
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Таблица запусков");
                // The first cell holds the number 5 rather than text, and the resulting
                // FormatException must mention that 5.
                sheet.Cells[2, 1].Value = 5;
                sheet.Cells[2, 2].Value = "1.0.1.2";
                package.SaveAs(new FileInfo(file));
            }

            // The file is read whole before the configuration is touched.
            var error = Assert.Throws<FormatException>(() => ConfigurationDataExportImport.ImportStartupTableFromExcel(null, file));
            Assert.Contains("5", error.Message);
            File.Delete(file);
        }

        [Fact]
        public void FirmwareCrcIsStandardCrc32()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII string 123456789, and
            // empty input must give 0.
            Assert.Equal(0xCBF43926u, CRC.Calculate(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, CRC.Calculate(new byte[0]));
        }
    }
}
