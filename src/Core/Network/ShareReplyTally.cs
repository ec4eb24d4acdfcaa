/*
 * Adds up the server's replies to one known-item share, one reply per package sent. The first
 * status that is not Ok (0) is kept as the share's status.
 */
namespace DiscoverySync.Core.Network
{
    public sealed class ShareReplyTally
    {
        private readonly int _expectedReplies;
        private int _replies;

        public ShareReplyTally(int expectedReplies)
        {
            _expectedReplies = expectedReplies;
        }

        public int Status { get; private set; }
        public int Received { get; private set; }
        public int Added { get; private set; }

        /// <summary>
        /// True when this reply was the last one expected.
        /// </summary>
        public bool Add(int status, int received, int added)
        {
            if (Status == 0)
            {
                Status = status;
            }

            Received += received;
            Added += added;
            _replies++;
            return _replies >= _expectedReplies;
        }
    }
}
