/*
 * Logs the message through the given services, when services is not null, and then throws a plain
 * Exception carrying that message, so the constructor never returns an ExceptionEx instance.
 */
using System;
using InSAT.MasterOpc.Common;
using System.Windows.Forms;

namespace LanvoTia
{
    class ExceptionEx : Exception
    {
        public static void Informer(string message)
        {
        }
        public ExceptionEx(string message, IServices services)
        {
            Informer(message);
            if (services != null)
            {
                services.Logger.AddMessage(message);
            }
            throw new Exception(message);
        }
    }
}
