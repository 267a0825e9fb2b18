namespace Empires.Core
{
    using System;

    /// <summary>
    /// General exception for generic things in Empires.
    /// </summary>
    [Serializable]
    public class EmpiresException : Exception
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="EmpiresException"/> class.
        /// </summary>
        public EmpiresException()
            : base()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="EmpiresException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public EmpiresException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="EmpiresException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        /// <param name="innerException">An inner exception that caused this one.</param>
        public EmpiresException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
