/*
 * Builds the driver and the description generator, handing each the IServices instance held in the
 * Services property. That property must be set before either Create method is called: both methods
 * pass it on, and CreateDriver also logs through it.
 */
using System;
using InSAT.MasterOpc.Common;
using System.Diagnostics;

namespace LanvoTia
{
    /// <summary>
    /// драйвер фабрика
    /// </summary>
    class DriverFactory : IDriverFactory
    {
        public IServices _Services;

        public DriverFactory()
        {
            Trace.WriteLine("Создается фабрика драйвера");
        }

        /// <summary>
        /// создать генератор
        /// </summary>
        public IDescriptionGenerator CreateGenerator()
        {
            return new DescriptionGenerator(_Services);
        }
        /// <summary>
        /// создать драйвер
        /// </summary>
        public IDriver CreateDriver()
        {
            _Services.Logger.AddMessage("Создается новый драйвер");
            // If the Driver constructor throws, the message is logged and the method returns null.
            // The finally block still logs the "created" message in that case.
            try
            {
                return new Driver(this._Services);
            }
            catch (Exception e)
            {
                _Services.Logger.AddMessage(e.Message);
                return null;
            }
            finally
            {
                _Services.Logger.AddMessage("Драйвер создан");
            }
        }

        public IServices Services
        {
            get
            {
                return _Services;
            }
            set
            {
                _Services = value;
            }
        }

    }
}
