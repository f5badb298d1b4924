/*
 * Carries an error code, a message and an optional exception between calls; a code of 0 means
 * success and any other value means failure. Factory methods build results from codes, messages or
 * exceptions, and the LogError overloads all funnel into LogError(Result), which returns the
 * result it is given. The constructor and FromException join messages with a newline, but
 * LogError(string, Result) joins them with ": ".
 */
using System;
using System.Xml.Serialization;

namespace Brimeto.Core
{
    public class Result
    {
        /// <summary>
        /// Shared static instances, so every caller receives the same object.
        /// </summary>
        public static Result Success = new Result();
        public static Result Cancelled = new Result(WINERROR.ERROR_CANCELLED, "Operation Cancelled");

        public string m_sError;
        public int m_nError;
        /// <summary>
        /// Excluded from XML serialization, so only the code and the message are written out.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public System.Exception m_oException;

        public Result()
        {
            m_nError = 0;
            m_oException = null;
        }
        /// <summary>
        /// A message alone counts as a failure, with the generic code -1.
        /// </summary>
        public Result(string sError)
        {
            m_nError  = -1;
            m_sError = sError;
        }
        public Result(int nError, string sError)
        {
            m_nError = nError;
            m_sError = sError;
        }
        public Result(WINERROR nError, string sError)
        {
            m_nError = (int)nError;
            m_sError = sError;
        }
        /// <summary>
        /// Takes the code from oResult and puts sPrimaryError on its own line before oResult's
        /// message; oResult itself is not modified.
        /// </summary>
        public Result(string sPrimaryError, Result oResult)
        {
            m_nError = oResult.m_nError;
            m_sError = sPrimaryError + "\n" + oResult.m_sError;
        }
        public static Result LogException(System.Exception oException)
        {
            Result oResult = Result.FromException(oException);
            return Result.LogError(oResult);
        }
        public static Result LogException(string sPrimaryError, System.Exception oException)
        {
            Result oResult = Result.FromException(sPrimaryError, oException);
            return Result.LogError(oResult);
        }
        //
        // This creates a Result from the innermost exception.
        // If the error is timeout, we change this to the error code EWOULDBLOCK (1460).
        //
        public static Result FromException(System.Exception oException)
        {
            // Walks to the innermost exception, so the messages of wrapping exceptions are
            // discarded.
            while(oException.InnerException != null)
                oException = oException.InnerException;

            Result oResult = new Result(-1, oException.Message);

            if (oException is TimeoutException)
                oResult.m_nError = 1460;

            // Falls back to the full exception text when the innermost message is empty.
            if (String.IsNullOrEmpty(oResult.m_sError))
                oResult.m_sError = oException.ToString();

            oResult.m_oException = oException;
            return oResult;
        }
        /// <summary>
        /// Unlike the single-argument overload, this keeps the outer exception's message and does
        /// not map timeouts, so the code stays -1.
        /// </summary>
        public static Result FromException(string sPrimaryError, System.Exception oException)
        {
            Result oResult = new Result(-1, sPrimaryError + "\n" + oException.Message);
            oResult.m_oException = oException;
            return oResult;
        }

        public static Result Log(string sMessage, LOGCATEGORY nLogCategory)
        {
            // This function just logs any simple message. It doesn't evaluate the message to
            // classify it as an error or warning.

            if(nLogCategory == global::Brimeto.Core.LOGCATEGORY.Error || nLogCategory == global::Brimeto.Core.LOGCATEGORY.Warning)
                Console.WriteLine(sMessage);
            // Returns a -1 result for every category, so Failed() is true even for messages that
            // were not printed.
            return new Result(-1, sMessage);
        }
        public static Result LogError(string sError)
        {
            return LogError(new Result(-1, sError));
        }
        public static Result LogError(int nError, string sError)
        {
            return LogError(new Result(nError, sError));
        }
        public static Result LogError(WINERROR nError, string sError)
        {
            return LogError(new Result((int)nError, sError));
        }
        /// <summary>
        /// Modifies the passed result in place; for example, code 5 with message "x" and prefix
        /// "Save" becomes code 5 with "Save: x".
        /// </summary>
        public static Result LogError(string sPrimaryError, Result oResult)
        {
            oResult.m_sError = sPrimaryError + ": " + oResult.m_sError;
            return LogError(oResult);
        }
        public static Result LogError(Result oResult)
        {
            return oResult;
        }

        public override string ToString()
        {
            return String.Format("{0}|{1}", m_nError, m_sError);
        }
        public bool Failed()
        {
            return (m_nError != 0);
        }
        public bool Succeeded()
        {
            return !Failed();
        }
        public virtual Result AddError(string sError)
        {
            // Mutates and returns this, so calls can be chained; if m_sError was null, the result
            // starts with a newline.
            m_sError = m_sError + "\n" + sError;
            return this;
        }
    }
}
