/*
 * Thrown by SevenRoomsClient on failed auth, missing token or a final non-success status.
 */
using System;

namespace SyrveSevenRooms.SevenRoomsApi
{
    public class SevenRoomsApiException : Exception
    {
        public SevenRoomsApiException(string message) : base(message) { }
        public SevenRoomsApiException(string message, Exception inner) : base(message, inner) { }
    }
}
