using System;
using System.Collections.Generic;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Expiration stays at MinValue, so already expired, until AddError accepts the error.
    /// </summary>
    public class ClientError
    {
        public ClientErrorPriority Priority;
        public ClientErrorType Type;
        public String Message = "";
        public DateTime Date = DateTime.MinValue;
        public DateTime Expiration = DateTime.MinValue;
    }

    static public class ClientErrorHandler
    {
        static List<ClientError> errors = new List<ClientError>();

        static private ClientError currentError = null;

        /// <summary>
        /// Keeps one current error, not a queue; a lower-priority error is dropped while a higher
        /// one is unexpired.
        /// </summary>
        static public void AddError(ClientError error)
        {
            error.Date = DateTime.Now;

            // An exact repeat of the current, unexpired error returns here without refreshing
            // Expiration, so a repeated error still expires ten seconds after it was first accepted.
            if (currentError != null && currentError.Expiration >= DateTime.Now && error.Message == currentError.Message && error.Priority == currentError.Priority && error.Type == currentError.Type)
            {
                return;
            }

            if (currentError != null && currentError.Expiration < DateTime.Now )
            {
                currentError = null; //if error is too old its allowed to display another error type no matther with which priority.
            }

            if (currentError == null)
            {
                currentError = error;
            }

            // Also true when the error was just stored above, since its priority equals itself;
            // that is what sets its expiry.
            if (currentError.Priority <= error.Priority)
            {
                //but if error is more important than previousls its forced to be displayed:
                currentError = error;
                error.Expiration = DateTime.Now.AddSeconds(10);
            }

        }

        static public void ResetError(ClientErrorType type)
        {
            if (currentError != null && currentError.Type == type)
            {
                currentError = null;
            }
        }

        /// <summary>
        /// Reading clears an expired error, so callers get null once ten seconds pass.
        /// </summary>
        static public ClientError GetCurrentError()
        {
            if(currentError != null && currentError.Expiration < DateTime.Now)
            {
                currentError = null;
            }
            return currentError;
        }
    }
}
