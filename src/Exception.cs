/*
 * Exception types: a base deriving from Exception with a message-only constructor, plus two
 * subclasses that add nothing but their type.
 */
using System;

namespace DomainUploadService
{
    class Exception_vh : Exception
    {
        public Exception_vh(String msg) : base(msg) { }
    }

    class AttributeMissException_vh : Exception_vh
    {
        public AttributeMissException_vh(string msg) : base(msg) { }
    }

    class AttributeInvalidException_vh : Exception_vh
    {
        public AttributeInvalidException_vh(string msg) : base(msg) { }
    }
}
