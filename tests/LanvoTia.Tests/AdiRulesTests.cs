/*
 * Checks two lookups the driver uses for ADI devices: extended Modbus error codes registered in a
 * ModbusExtendErrors come back as their registered text through
 * ModbusProtocol.MakeStrProtocolError, and parameters found by address in a TParamDescriptADIArray
 * give the expected display names.
 */
using LanvoTia;
using PeltaTo;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>Rules that the ADI jobs rest on.</summary>
    public class AdiRulesTests
    {
        [Fact]
        public void EveryRegisteredExtendedErrorGetsItsText()
        {
            // Two codes are registered, so each assert shows that a code gets its own text and not
            // merely the first or last one added.
            ModbusExtendErrors errors = new ModbusExtendErrors();
            errors.Add(0x80, "Параметр доступен только на чтение");
            errors.Add(0x81, "Доступ запрещен");

            Assert.Equal("Параметр доступен только на чтение", ModbusProtocol.MakeStrProtocolError(0x80, errors));
            Assert.Equal("Доступ запрещен", ModbusProtocol.MakeStrProtocolError(0x81, errors));
        }

        [Fact]
        public void ParameterNamesFollowTheEnumThatIndexesThem()
        {
            // Built with no setup at all, so the addresses it finds come from the table's own
            // construction.
            TParamDescriptADIArray addresses = new TParamDescriptADIArray();

            Assert.Equal("Компенс.времени", addresses.GetStrNameByName(addresses.FindParamByAddr(450)));
            Assert.Equal("Наличие OUT", addresses.GetStrNameByName(addresses.FindParamByAddr(514)));
            Assert.Equal("Наличие архива", addresses.GetStrNameByName(addresses.FindParamByAddr(515)));
        }
    }
}
