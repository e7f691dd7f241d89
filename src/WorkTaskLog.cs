/*
 * Declares a reporting contract for a running task: log lines, errors flagged recoverable or not,
 * a task name and step-based progress.
 */
using System.Security.Cryptography;

public interface WorkTaskLog
{
    void Log(string msg);
    /// <summary>
    /// Callers that omit IsRecoverable pass false.
    /// </summary>
    void Error(string msg, bool IsRecoverable = false);
    bool IsLastErrorRecoverable();
    void ClearRecoverableError();
    void SetTaskName(string name);
    void SetTaskStepSize(long max);
    void IncTaskStep(long amount);
}
