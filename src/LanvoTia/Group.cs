/*
 * A DriverElement that holds child elements. It does not decide what kind of child to build: the
 * owner passes in add and remove delegates. The group keeps every child it accepts in a list and
 * forwards each timer tick to those children in order.
 */
using System.Collections.Generic;
using InSAT.MasterOpc.Common;
using System.Collections;
using CommonNamespace;

namespace LanvoTia
{
    internal class Group : DriverElement
    {
        public delegate IDriverElement DelegateAddChild(IElementOptions options, IItemCallback callback);
        public delegate void DelegateRemoveChild(IDriverElement element);

        public DelegateAddChild _addChild = null;
        public DelegateRemoveChild _removeChild = null;
        public ArrayList _driverElements = new ArrayList();

        /// <summary>
        /// With this constructor _addChild stays null, so every AddChild call throws.
        /// </summary>
        public Group(IElementOptions options, IItemCallback callback, Driver driver)
            : base(options, callback, driver)
        {
        }
        public Group(IElementOptions options, IItemCallback callback, Driver driver,
            DelegateAddChild addChild, DelegateRemoveChild removeChild)
            : base(options, callback, driver)
        {
            _addChild = addChild;
            _removeChild = removeChild;
        }

        //////////
        // AddChild
        public override IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            // A child comes only from the _addChild delegate; a missing delegate or a null result
            // both end in the category-mismatch exception, and nothing is added to the list.
            IDriverElement child = null;
            if (_addChild != null)
                child = _addChild(options, callback);

            if (child == null)
                throw new ExceptionEx("Не соответствие категорий (Group::AddChild)", _driver.Services);

            _driverElements.Add(child);

            return child;
        }
        //////////
        // RemoveChild
        public override void RemoveChild(IDriverElement element)
        {
            // The remove delegate is called first, and the element is then dropped from the list
            // even when no delegate was given.
            if(_removeChild != null)
                _removeChild(element);
            _driverElements.Remove(element);
        }
        //////////
        // OnTimer
        public override void OnTimer()
        {
            // An exception thrown by one child leaves this loop, so the children after it miss
            // this tick; Driver.OnTimer catches the exception for the whole channel.
            foreach (DriverElement driverElement in _driverElements)
            {
                driverElement.OnTimer();
            } 
        }

    }
}
