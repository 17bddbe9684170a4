/*
 * Relative url paths; GATEWAYDATAURL appends "/data" to GATEWAYURL, giving "/GatewayWebapp/data".
 */
namespace BrineNo.RestService
{
    public static class OnlinePath
    {
        public const string GATEWAYURL = "/GatewayWebapp";
        public const string GATEWAYDATAURL = GATEWAYURL + "/data";
    }
}
