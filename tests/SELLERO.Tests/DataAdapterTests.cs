/*
 * Checks that the adapter takes its settings from an int array by position, and leaves them
 * unchanged when the array is one short.
 */
using SELLERO;
using Xunit;

namespace SELLERO.Tests
{
    public class DataAdapterTests
    {
        [Fact]
        public void IntArrayFillsSettingsInDeviceOrder()
        {
            int[] values = new int[24];
            for (int i = 0; i < values.Length; i++)
                values[i] = i + 100;
            // Index 3 holds the two-digit year, so 23 gives 2023 as the full year.
            values[3] = 23;

            SELLERODataAdapter adapter = new SELLERODataAdapter();
            adapter.FillParametersFromIntArray(values);

            Assert.Equal(100, adapter.SystemNumber);
            Assert.Equal(2023, adapter.CurrentDateYear);
            Assert.Equal(23, adapter.CurrentDateYearDeviceFormat);
            Assert.Equal(107, adapter.T1);
            Assert.Equal(121, adapter.Cond3AdapterType);
            Assert.Equal(122, adapter.VoltageCalibration);
            Assert.Equal(123, adapter.NullificationNeeded);

            adapter.FillParametersFromIntArray(new int[23]);
            Assert.Equal(100, adapter.SystemNumber);
            Assert.Equal(123, adapter.NullificationNeeded);
        }
    }
}
