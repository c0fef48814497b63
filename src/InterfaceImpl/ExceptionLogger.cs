/*
 * Satisfies IExceptionLogger with two overloads that do nothing, so every exception passed here is
 * discarded.
 */
using System;
using eDeklaracje.Common;

namespace jalreRel.InterfaceImpl
{
  public class ExceptionLogger : eDeklaracje.Common.IExceptionLogger
  {
    #region IExceptionLogger Members

    public void LogException(Exception ex)
    {
    }

    public void LogException(Exception ex, string message)
    {
    }

    #endregion
  }
}
