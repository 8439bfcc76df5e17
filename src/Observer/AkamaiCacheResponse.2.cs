/*
 * Cache response kinds get implicit values 0 to 7 by declaration order, so reordering members
 * renumbers them.
 */
using Newtonsoft.Json;

namespace Calnevel.Downloader.Business.Observer
{
	public enum AkamaiCacheResponse
	{
		TCP_HIT,            //0
		TCP_MISS,           //1
		TCP_REFRESH_HIT,    //2
		TCP_REFRESH_MISS,   //3
		TCP_REFRESH_FAIL_HIT,   //4
		TCP_IMS_HIT,        //5
		TCP_NEGATIVE_HIT,       //6
		TCP_MEM_HIT,     //7
	}
}
