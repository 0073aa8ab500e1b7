using System;
using System.Collections.Generic;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Use Create() to create a required instance.
    /// </summary>
    internal sealed class ReadMultipleValues : Request
    {
        /// <summary>
        /// See Create().
        /// </summary>
        /// <param name="multiReadElements"></param>
        /// <param name="finished"></param>
        public ReadMultipleValues(IList<MultiReadElement> multiReadElements, FinishedDelegate finished)
            : base(finished)
        {
            // An empty request would have nothing to write or read, so it is rejected here as well
            // as in Create.
            if (multiReadElements.Count < 1)
                throw new ArgumentException(GetType().Name + " requires at least one MultiReadElement");

            // Copied, so later changes to the caller's list cannot shift the order used when
            // reading the reply.
            _multiReadElements = new List<MultiReadElement>(multiReadElements);
        }


        protected override byte Identifier
        {
            get { return ReadMultipleValuesId; }
        }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            // Note that this method must read values in the same order in which the corresponding parameter descriptors are put in the request. 
            foreach (var multiReadElement in _multiReadElements)
            {
                multiReadElement.ReadReplyArguments(inStream);
            }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Note that this method must write values in the same order in which the corresponding values will be read in Read Reply Arguments. 
            foreach (var multiReadElement in _multiReadElements)
            {
                multiReadElement.WriteRequestArguments(outStream);
            }
        }

        public void SignalFinished()
        {
            foreach(var elem in _multiReadElements)
                elem.SignalFinished();
        }

        public override bool IsLarge
        {
            get { return true; }
        }


        /// <summary>
        /// Takes elements from the front of the queue. Elements that do not fit stay queued for the
        /// next request.
        /// </summary>
        public static ReadMultipleValues Create(Queue<MultiReadElement> elements, IConnection connection, FinishedDelegate finished)
        {
            int requestByteCountLimit = connection.RequestByteCountLimit;
            int replyByteCountLimit = connection.ReplyByteCountLimit;
            var multiReadElements = new List<MultiReadElement>();

            // Add as many elements as possible, but do not add more elements than maximum request / reply does allow.
            // Also, do not add more elements than the device does allow in one request. (Value of 30 has been determined from measurement data.)
            while (elements.Count > 0 && multiReadElements.Count < 30)
            {
                MultiReadElement currentElement = elements.Peek();
                // Both budgets are reduced before the check, and an element that would push either
                // one below zero stays in the queue. Example: a reply limit of 20 fits exactly
                // four 5-byte replies.
                replyByteCountLimit -= currentElement.ReplySize;
                requestByteCountLimit -= currentElement.RequestArgumentsSize;

                if (replyByteCountLimit < 0 || requestByteCountLimit < 0)
                {
                    break;
                }

                elements.Dequeue();
                multiReadElements.Add(currentElement);
            }

            // Thrown when even the first element exceeds a limit. That element is still in the
            // queue.
            if (multiReadElements.Count < 1) throw new InvalidOperationException("Parameter value can't be read with the connection: a device buffer is probably too small.");

            return new ReadMultipleValues(multiReadElements, finished);
        }

        private readonly IList<MultiReadElement> _multiReadElements;
    }
}
