/*
 * Turns serial-port IOExceptions into user-facing messages chosen by the error number, and keeps
 * the original exception as the inner one. ComChannel routes its open, write, read and discard
 * failures through it.
 */
using System.IO;

namespace MbgwConfigurator {
    internal static class PortErrors {
        internal static IOException Explain(IOException error, string portName) {
            // Masking with 0xFFFF drops the upper HResult bits, so the codes below are compared as
            // bare error numbers.
            var code = error.HResult & 0xFFFF;
            string message;
            if (code == 121 || code == 1460) message = "Порт " + portName + " не ответил вовремя. Проверьте выбор USB–RS-485 адаптера и подключите его заново.";
            else if (code == 5 || code == 32) message = "Порт " + portName + " недоступен или занят. Закройте другие программы, использующие этот порт, и повторите подключение.";
            else message = "Не удалось связаться с адаптером через " + portName + ". Проверьте подключение адаптера и выбранный COM-порт.";
            return new IOException(message, error);
        }
    }
}
