/*
 * Logging calls: text messages, buffer dumps with a direction flag, lamp signals.
 */
using System;

namespace LanvoTia {
    interface ILogger {
        void LampIn();
        void LampOut();

        void AddMessage(String msg);
        void ShowBuffer(String header, Byte[] buffer, int offset, int count, bool isOut);
    }
}
