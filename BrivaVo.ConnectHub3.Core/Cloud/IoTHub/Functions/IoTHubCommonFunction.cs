/*
 * Base of the direct method handlers. It holds the shared initializer used to look printers up,
 * wraps reply text as a UTF-8 MethodResponse, and cuts strings by a UTF-8 byte count for
 * size-limited replies.
 */
using Microsoft.Azure.Devices.Client;
using System.Text;


namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class IoTHubCommonFunction
    {

        /// <summary>
        /// 接続中の機器の管理オブジェクト
        /// </summary>
        protected readonly IIoTHubDevicesInitializer _initializer;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="initializer"></param>
        public IoTHubCommonFunction(IIoTHubDevicesInitializer initializer)
        {
            _initializer = initializer;
        }

        /// <summary>
        /// 返答用の文字列
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>

        protected MethodResponse C2dResponse(string response)
        {
            // Every reply carries status 200; the outcome is only in the JSON text.
            return new MethodResponse(Encoding.UTF8.GetBytes(response), 200);
        }

        /// <summary>
        /// 末尾から指定バイト数(UTF-8)を削った文字列。途中で切れたマルチバイト文字は落とす
        /// </summary>
        protected static string CutEnd(string text, int excessBytes)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Example: "abé" is 4 bytes. Cutting 1 byte leaves "ab" plus half of é, which decodes
            // as U+FFFD and is trimmed, giving "ab".
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length - excessBytes).TrimEnd('\uFFFD');
        }
    }
}
