/*
 * Stores diagnostics in three ways. Exceptions become new ExceptionLog rows. Response details are
 * merged into an existing CommunicationLog row. Free text is appended to files under a local Logs
 * folder. Each database method opens its own context and saves before it returns. The only shared
 * state is the lock that orders file appends within this process.
 */
using System;
using System.IO;
using System.Text;
using Common.DbPropertyLayer;
using SOLRANEX.DBHelper;

namespace Framework.Manager
{
    public static class LogManager
    {
        /// <summary>
        /// Serializes appends from every thread in this process, so concurrent messages are not
        /// interleaved within one file. Other processes writing the same file are not covered by
        /// it.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>Stores the exception; its id is the error ticket.</summary>
        public static long LogException(Exception ex, long communicationLogId = 0)
        {
            try
            {
                using var db = new SOLRANEXDbContext();
                // A communicationLogId of 0 or less is stored as null. Only one level of inner
                // exception is kept: an outer "A" with inner "B" is stored as "A -> B". The inner
                // stack trace and deeper causes are dropped.
                var log = new ExceptionLog
                {
                    CommunicationLogId = communicationLogId > 0 ? communicationLogId : null,
                    Date = DateTime.Now,
                    ExceptionType = ex.GetType().FullName,
                    Message = ex.InnerException == null ? ex.Message : ex.Message + " -> " + ex.InnerException.Message,
                    StackTrace = ex.StackTrace
                };
                db.ExceptionLog.Add(log);
                db.SaveChanges();
                // Read only after SaveChanges, so the id holds the key the store assigned to the
                // new row.
                return log.Id;
            }
            catch (Exception)
            {
                // Any failure, including a database error or a null ex, is swallowed, so callers
                // receive 0 as "no ticket" instead of an exception.
                return 0;
            }
        }

        /// <summary>Adds the response side of an exchange to a stored communication log.</summary>
        public static void LogCommunicationMessageAsync(string responseCommunication, string internalResponse, string externalRequest = null,
            string externalResponse = null, long responseTime = 0, int? requestLanguage = null, string fromContext = null, string toContext = null,
            string remoteIp = null, int hostId = 0, string operationId = null, long communicationLogId = 0, string unmaskedResponseCommunication = null)
        {
            using var db = new SOLRANEXDbContext();
            // A missing row, including the default id 0, makes the method return without writing
            // anything.
            CommunicationLog log = db.CommunicationLog.Find(communicationLogId);
            if (log == null)
            {
                return;
            }
            // Each null argument keeps the stored value, so callers change only the fields they
            // pass. A stored field cannot be cleared to null through this method.
            log.ResponseCommunication = responseCommunication ?? log.ResponseCommunication;
            log.InternalResponse = internalResponse ?? log.InternalResponse;
            log.ExternalRequest = externalRequest ?? log.ExternalRequest;
            log.ExternalResponse = externalResponse ?? log.ExternalResponse;
            // Response times accumulate across calls: a stored 120 plus 30 gives 150. The default
            // 0 leaves the total unchanged.
            log.ResponseTime += responseTime;
            log.RequestLanguage = requestLanguage ?? log.RequestLanguage;
            log.FromContext = fromContext ?? log.FromContext;
            log.ToContext = toContext ?? log.ToContext;
            log.RemoteIp = remoteIp ?? log.RemoteIp;
            // Here 0 means "not given", so a HostId of 0 can never be written.
            log.HostId = hostId != 0 ? hostId : log.HostId;
            log.OperationId = operationId ?? log.OperationId;
            log.UnmaskedResponseCommunication = unmaskedResponseCommunication ?? log.UnmaskedResponseCommunication;
            db.SaveChanges();
        }

        public static void LogCommunicationMessageAsync(string responseCommunication, string internalResponse, long cLogId)
        {
            // All other fields take their defaults, so they keep their stored values and the
            // response time stays as it is.
            LogCommunicationMessageAsync(responseCommunication, internalResponse, communicationLogId: cLogId);
        }

        /// <summary>Appends the message to Logs/{name}.log.</summary>
        public static void LogMessage(StringBuilder message, string name)
        {
            lock (fileLock)
            {
                // The path is relative to the process's current directory. The call does nothing
                // when the folder already exists.
                Directory.CreateDirectory("Logs");
                File.AppendAllText(Path.Combine("Logs", name + ".log"), message.ToString() + Environment.NewLine);
            }
        }
    }
}
