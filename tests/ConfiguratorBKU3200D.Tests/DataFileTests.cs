using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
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
            Assert.Equal(repository.EventDescriptions.Select(i => i.Id).OrderBy(i => i), repository.EventDescriptions.Select(i => i.Id));
        }

        [Fact]
        public void EventDescriptionsSkipShortLinesAndDropThirdField()
        {
            var file = Path.GetTempFileName();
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

            Assert.ThrowsAny<Exception>(() => EventDescriptionRepository.Load(file));
            File.Delete(file);
        }

        [Fact]
        public void FirmwareCrcIsStandardCrc32()
        {
            Assert.Equal(0xCBF43926u, CRC.Calculate(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, CRC.Calculate(new byte[0]));
        }
    }
}
