/*
 * Checks how a status byte decodes into nine flags, how those flags round-trip through a
 * nine-character code string, and how two decoded statuses are compared. Decode builds every
 * status from a single byte. Each comparison passes the newer status first, so +1 means a flag
 * became true and -1 that it became false. The comparison tests cover change counting, restart
 * detection, trap filtering and removing changes one at a time in a fixed field order.
 */
using System;
using SELLERO;
using Xunit;

namespace SELLERO.Tests
{
    public class StatusTests
    {
        /// <summary>
        /// Every test builds its statuses through this helper, so each one starts fresh and no flag
        /// state carries over between calls.
        /// </summary>
        internal static SELLEROStatus Decode(byte value)
        {
            SELLEROStatus status = new SELLEROStatus();
            status.FillFromByte(value);
            return status;
        }

        [Fact]
        public void StatusByteDecodesToCodeAndText()
        {
            SELLEROStatus status = Decode(0x21);

            // 0x21 sets bits 0 and 5; bit 5 clears the voltage flag, which shows as the single
            // zero in the code and as the voltage line in the text.
            Assert.Equal("111110111", status.GetXmlValue());
            Assert.Contains("ошибка напряжения 220 В", status.ToString());
            Assert.DoesNotContain("ошибка кондиционера", status.ToString());
            // Every bit from 1 to 7 clears its own flag; WasConnection stays set.
            Assert.Equal("100000001", Decode(0xFF).GetXmlValue());
            // Bit 3 set means no active alarms; clear means there are some.
            Assert.Contains("Ошибок не было.", Decode(0x08).ToString());
            Assert.Contains("есть аварийные сигналы", Decode(0x00).ToString());
        }

        [Fact]
        public void XmlCodeReadsBackAndRefusesOtherLengths()
        {
            SELLEROStatus status = new SELLEROStatus();
            status.LoadFromXmlValue("111110111");

            Assert.Equal(Decode(0x21).GetXmlValue(), status.GetXmlValue());
            // The eight-character code and the null code both throw, and neither failed load
            // changes the flags already loaded, as the next assert shows.
            Assert.Throws<Exception>(() => status.LoadFromXmlValue("11111011"));
            Assert.Throws<Exception>(() => status.LoadFromXmlValue(null));
            Assert.Equal("111110111", status.GetXmlValue());
        }

        [Fact]
        public void MustRunScriptFiresOnMatchingFlags()
        {
            SELLEROStatus status = Decode(0x21);
            // A '1' in the second string fires on a false flag; its last character maps to
            // WasConnection, which decoding leaves true, so nothing fires until that flag is
            // cleared.
            Assert.False(status.MustRunScript("000000000", "000000001"));

            status.WasConnection = false;
            Assert.True(status.MustRunScript("000000000", "000000001"));
            // A '1' in the first string fires on a true flag.
            Assert.True(Decode(0x21).MustRunScript("100000000", "000000000"));
        }

        [Fact]
        public void DifferenceCountsChangesInBothDirections()
        {
            // 0x21 against 0x00: AutoMode turns on (+1) and bit 5 turns voltage off (-1), so two
            // fields differ.
            SELLEROStatusDifference difference = new SELLEROStatusDifference(Decode(0x21), Decode(0x00));

            Assert.Equal(1, difference.AutoModeChanged);
            Assert.Equal(-1, difference.VoltageOkChanged);
            Assert.Equal(0, difference.CondOkChanged);
            Assert.Equal(0, difference.WasConnectionChanged);
            Assert.Equal(2, difference.NumOfChanges);
            Assert.False(difference.DeviceRestarted);
        }

        [Fact]
        public void FilterDecidesOnFirstChangedFieldInItsOrder()
        {
            SELLEROStatusDifference difference = new SELLEROStatusDifference(Decode(0x21), Decode(0x00));

            Assert.True(difference.WillShowCurrentChange(new TrapFilter()));
            // VoltageOk comes before AutoMode, so its direction decides.
            Assert.False(difference.WillShowCurrentChange(new TrapFilter { VoltageOkChangedToFalse = false }));
            Assert.True(difference.WillShowCurrentChange(new TrapFilter { AutoModeChangedToTrue = false }));
            Assert.False(new SELLEROStatusDifference(Decode(0x21), Decode(0x21)).WillShowCurrentChange(new TrapFilter()));
        }

        [Fact]
        public void DeviceRestartedOnlyWithoutAnyChange()
        {
            // Identical statuses count as a restart when every OK flag is set, as with 0x01 and
            // 0x00, but not for identical 0x21 statuses, whose voltage flag is cleared.
            Assert.True(new SELLEROStatusDifference(Decode(0x01), Decode(0x01)).DeviceRestarted);
            Assert.True(new SELLEROStatusDifference(Decode(0x00), Decode(0x00)).DeviceRestarted);
            // 0x00 then 0x01 changes AutoMode, and that counts as a change.
            SELLEROStatusDifference autoModeOnly = new SELLEROStatusDifference(Decode(0x01), Decode(0x00));
            Assert.Equal(1, autoModeOnly.NumOfChanges);
            Assert.False(autoModeOnly.DeviceRestarted);
            Assert.False(new SELLEROStatusDifference(Decode(0x21), Decode(0x21)).DeviceRestarted);
        }

        [Fact]
        public void RemoveOneChangeZeroesFieldsInItsOwnOrder()
        {
            SELLEROStatus lost = Decode(0x00);
            lost.WasConnection = false;
            // 0xFF against 0x00 with WasConnection forced false makes all nine flags differ.
            SELLEROStatusDifference difference = new SELLEROStatusDifference(Decode(0xFF), lost);
            Assert.Equal(9, difference.NumOfChanges);

            Func<int>[] order =
            {
                () => difference.WasConnectionChanged, () => difference.VoltageOkChanged,
                () => difference.TemperatureOkChanged, () => difference.ProcessorOkChanged,
                () => difference.HaveErrorsChanged, () => difference.HaveAlarmsChanged,
                () => difference.ConnectOkChanged, () => difference.CondOkChanged,
                () => difference.AutoModeChanged
            };
            for (int i = 0; i < order.Length; i++)
            {
                Assert.NotEqual(0, order[i]());
                // Each call zeroes only the first nonzero field in the order listed above and
                // leaves the later fields untouched.
                difference.RemoveOneChange();
                Assert.Equal(0, order[i]());
                if (i + 1 < order.Length)
                    Assert.NotEqual(0, order[i + 1]());
            }
            // With every field already zero, a further call does not throw, and NumOfChanges still
            // holds the count taken at construction.
            difference.RemoveOneChange();
            Assert.Equal(9, difference.NumOfChanges);
        }
    }
}
