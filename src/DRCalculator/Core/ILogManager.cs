/*
 * Logging contract used by the VMware actions. Debug, Warning and Error each take a message,
 * either alone or with a timestamp, an exception or an attached object. Error also accepts a bare
 * exception, and Info takes only a message. IndentDebug takes a name and optionally a task id,
 * UnIndentDebug takes nothing, and GetFullPath returns a string.
 */
using System;

namespace QUAMEREL.DRCalculator.Core
{
    public interface ILogManager
    {
        void Debug(string message);
        void Debug(string message, DateTime dt);
        void Debug(string message, Exception exception);
        void Debug(string message, object internalObject);
        void Warning(string message);
        void Warning(string message, DateTime dt);
        void Warning(string message, Exception exception);
        void Warning(string message, object internalObject);
        void Error(Exception exception);
        void Error(string message);
        void Error(string message, DateTime dt);
        void Error(string message, Exception exception);
        void Error(string message, object internalObject);
        void Info(string message);
        void UnIndentDebug();
        void IndentDebug(string name);
        void IndentDebug(string name, int taskId);
        string GetFullPath();
    }
}
