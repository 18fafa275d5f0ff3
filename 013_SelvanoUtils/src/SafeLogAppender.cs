/*
 * Subclasses log4net's rolling file appender, adding no members of its own.
 */
using log4net.Appender;

namespace Selvano.Utils {
	public class SafeLogAppender : RollingFileAppender {
		// https://logging.apache.org/log4net/release/faq.html#locking
	}
}
