/*
 * Defines BlockSerializerException, which can be created without arguments or with a message only.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class BlockSerializerException : Exception
        {
        public BlockSerializerException()
            {
            }

        public BlockSerializerException(string message)
            : base(message)
            {
            }
        }
    }
