/*
 * One queued upload: id, date key, payload, creation time.
 */
namespace KidsPCGuard.Core
{
    // 离线上传队列条目
    internal sealed class QueuedUpload
    {
        public string Id = "";
        public string DateKey = "";
        public string Payload = "";
        public long CreatedAt;
    }
}
