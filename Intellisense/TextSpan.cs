/*
 * Range of text offsets; EndPosition is exclusive, one past the last character.
 */
namespace Intellisense
{
	public class TextSpan
	{
		public int StartPosition { get; internal set; }
		public int EndPosition { get; internal set; }
	}
}
