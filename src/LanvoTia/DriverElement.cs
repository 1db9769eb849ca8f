/*
 * Base for every element in the driver tree. It keeps the element's options, its callback and the
 * owning Driver. Its AddChild, RemoveChild and OnTimer each throw ExceptionEx naming the element's
 * Kind, so a subclass overrides only the operations that make sense for it.
 */
using InSAT.MasterOpc.Common;

namespace LanvoTia
{
    internal class DriverElement : IDriverElement
    {
        public IElementOptions _options;
        public IItemCallback _callback;
        public Driver _driver;

        public DriverElement(IElementOptions options, IItemCallback callback, Driver driver)
        {
            _options = options;
            _callback = callback;
            _driver = driver;
        }

        /// <summary>
        /// Reached only when a subclass does not override this method; the thrown ExceptionEx is
        /// given the driver's services.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            throw new ExceptionEx(string.Format("Метод DriverElement::AddChild не должен был вызываться для {0}", _options.Kind), _driver.Services);
        }
        public virtual void RemoveChild(IDriverElement element)
        {
            throw new ExceptionEx(string.Format("Метод DriverElement::RemoveChild не должен был вызываться для {0}", _options.Kind), _driver.Services);
        }
        public virtual void OnTimer()
        {
            throw new ExceptionEx(string.Format("Метод DriverElement::OnTimer не должен был вызываться для {0}", _options.Kind), _driver.Services);
        }
    }
}
