using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.Utils {

	[DataContract(Namespace = Log.Namespace)]
	public class OperationProgress {
		/// <summary>
		/// Reads return at most this many of the newest messages, headed by one "&lt;Truncated&gt;"
		/// entry.
		/// </summary>
		private const int MaximumNumberOfMessagesRead = 10000; // If we have a lot of messages, just send the latest ones because the client has probably failed to read the messages properly already.
		/// <summary>
		/// Bounds memory when messages arrive faster than the client reads them.
		/// </summary>
		private const int MaximumNumberOfMessagesStored = 100000; // If we accumulate messages too fast, just throw away some messages in order to prevent running out of memory.

		/// <summary>
		/// List in which we store messages which have not been read by the client yet.
		/// </summary>
		[DataMember] private List<string> _messageBuffer;

		/// <summary>
		/// Identifier for the operation.
		/// </summary>
		[DataMember] public long? OperationId { get; set; }

		/// <summary>
		/// Name of the operation.
		/// </summary>
		[DataMember] public string OperationName { get; private set; }


		/// <summary>
		/// The value of the operation progress
		/// </summary>
		[DataMember] public long Value { get; private set; }


		/// <summary>
		/// The value of the operation progress when the operation is completed
		/// </summary>
		[DataMember] public long MaximumValue { get; private set; }

		/// <summary>
		/// True if no messages have been written to the OperationProgress.
		/// </summary>
		public bool IsLogEmpty {
			get {
				// The lock is taken on this object, because GetAndClearMessages replaces
				// the list object.
				lock (this) {
					return !_messageBuffer.Any();
				}
			}
		}

		public OperationProgress(string operationName) {
			OperationName = operationName;
			_messageBuffer = new List<string>();
			Value = 0;
			MaximumValue = 0;
		}

		public static string CreateMessage(string message, ErrorCode errorCode = ErrorCode.Notification) {
			return string.Format("{0} \t{1} \t{2}", Log.TimeToString(DateTime.Now), errorCode, message);
		}

		/// <summary>
		/// Adds a message to the OperationProgress in a thread-safe manner.
		/// </summary>
		public void AddMessage(string message) {
			lock (this) {
				// Discards any oldest messages getting in the way.
				if (_messageBuffer.Count() > MaximumNumberOfMessagesStored) {
					// Drops the oldest message, then overwrites the next one with a marker, so the
					// size stays at the limit plus one and the head reads "<Truncated>".
					_messageBuffer.RemoveAt(0);
					_messageBuffer[0] = "<Truncated>";
				}
				_messageBuffer.Add(message);
			}
		}
		
		/// <summary>
		/// Sets the current and the maximum progress value of the OperationProgress.
		/// </summary>
		public void AddOperationStatus(long value, long maximumValue) {
			Value = value;
			MaximumValue = maximumValue;
		}

		/// <summary>
		/// Gets the messages of the OperationProgress in a thread-safe manner.
		/// Clears the OperationProgress's message buffer after the messages have been received.
		/// </summary>
		/// <returns>Contents of the LogBuffer</returns>
		public List<string> GetAndClearMessages() {
			List<string> result;
			lock (this) {
				// For 12000 buffered messages the result is the marker plus messages 2000 to
				// 11999.
				if (_messageBuffer.Count > MaximumNumberOfMessagesRead) {
					// When retrieving too many messages, clip the result and throw away
					// the older messages
					int startIndex = _messageBuffer.Count - MaximumNumberOfMessagesRead;
					result = new List<string> {"<Truncated>"};
					for (int index = startIndex; index < _messageBuffer.Count; index++) {
						result.Add(_messageBuffer[index]);
					}
				}
				else {
					// The buffer itself is handed out, which is only sound because a new list
					// replaces it below.
					result = _messageBuffer;
				}
				_messageBuffer = new List<string>(); // Start new list as the other thread is using the old one.
			}
			return result;
		}

		/// <summary>
		/// Gets the message buffer.
		/// </summary>
		public IList<string> GetMessages() {
			IList<string> result;
			lock (this) {
				// Returns the live list rather than a copy; later AddMessage calls change what the
				// caller holds.
				result = _messageBuffer;
			}
			return result;
		}

		/// <summary>
		/// Creates a new OperationProgress with the same name and identifier and moves the messages into it.
		/// </summary>
		public OperationProgress GetAndClearOperationProgress() {
			// Only name, identifier and messages carry over; Value and MaximumValue start at zero.
			var newOperationProgress = new OperationProgress(OperationName) {OperationId = OperationId};
			newOperationProgress.MoveMessagesFrom(this);
			return newOperationProgress;
		}

		public void MoveMessagesFrom(OperationProgress other) {
			List<string> messages = other.GetAndClearMessages();
			// This lock is on the object, the same lock that AddMessage takes.
			lock(this) {
				_messageBuffer.AddRange(messages);
			}
		}
	}
}
