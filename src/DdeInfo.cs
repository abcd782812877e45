/*
 * Records a recognised DDE link's service, topic and external link part id, for later removal.
 */
namespace Solvelin.Ace.Excel
{
    public class DdeInfo
    {
        public string Id;
        public string Service;
        public string Topic;

        public DdeInfo(string service, string topic, string id)
        {
            Service = service;
            Topic = topic;
            Id = id;
        }
    }
}
