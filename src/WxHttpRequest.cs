/*
 * Sends blocking GET and JSON POST calls to the WeChat Pay API and wraps each reply in a
 * WxHttpResponse. The constructor builds an HttpClient around a WxHttpHandler that holds this
 * object. Each call first sets Content, so the signature the handler computes and the body that is
 * sent both come from BodyContent. Both calls wait first on the send and then on the body read,
 * each with its own timeout.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalroNia
{
    /// <summary>
    /// wxApiV3 http请求管理,推荐复用
    /// </summary>
    public class WxHttpRequest : IDisposable, IWxHttpRequest
    {
        /// <summary>
        /// 请求客户端
        /// </summary>
        protected readonly HttpClient client;

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public virtual string Accept { get => "application/json"; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public virtual string UserAgent { get => "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/80.0.3987.87 Safari/537.36 SE 2.X MetaSr 1.0"; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public virtual string BodyContent { get => Content != null ? JsonSerializer.Serialize(Content) : string.Empty; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        [DefaultValue("")]
        public string SerialNo { get; set; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        [DefaultValue("")]
        public string MerchantId { get; set; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        [DefaultValue("")]
        public string WxApiClinetCertPath { get; set; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public virtual object? Content { get; set; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public virtual IWebProxy? Proxy { get; set; }

        /// <summary>
        /// http实例化初始化
        /// </summary>
        /// <param name="proxy">http访问代理服务器</param>
        public WxHttpRequest(IWebProxy? proxy = null)
        {
            // Proxy must be set before the handler is built, because the handler copies it into
            // its inner HttpClientHandler.
            Proxy = proxy;
            client = new HttpClient(new WxHttpHandler(this));
            WxApiClinetCertPath = string.Empty;
            MerchantId = string.Empty;
        }

        /// <summary>
        /// 发送get请求
        /// </summary>
        /// <param name="url">get请求目标url</param>
        /// <param name="timeout">等待url超时时间(毫秒)</param>
        /// <returns>请求返回结果</returns>
        public virtual IWxHttpResponse WxGetJson(string url, int timeout = 30 * 1000)
        {
            Uri target = new Uri(url);
            // Clearing Content makes BodyContent empty, which is what the handler signs for a GET;
            // otherwise a body left from an earlier POST would enter the signature.
            Content = null;

            Task<HttpResponseMessage> getTask = this.client.GetAsync(target);

            // The timeout applies once to the send and again to the body read, so with 30,000 ms a
            // call can block for about 60 seconds. A failed send surfaces from Wait as an
            // AggregateException.
            if (!getTask.Wait(timeout))
            {
                throw new TimeoutException("等待请求时超时");
            }

            // Every status code is returned rather than thrown, so callers check IsSuccess on the
            // result.
            HttpResponseMessage response = getTask.Result;
            Task<string> readContentTask = response.Content.ReadAsStringAsync();
            if (!readContentTask.Wait(timeout))
            {
                throw new TimeoutException("获取请求结果时超时");
            }

            return new WxHttpResponse
            {
                Response = response,
                JsonResult = readContentTask.Result
            };
        }


        /// <summary>
        /// 发送带Json数据的Post请求
        /// </summary>
        /// <param name="url">post请求目标url</param>
        /// <param name="o">要发送的数据内容(将自动进行Json序列化,可使用Serializable设置参数名称)</param>
        /// <param name="timeout">等待url超时时间(毫秒)</param>
        /// <returns>请求返回结果</returns>
        public virtual IWxHttpResponse WxPostJsonObject(string url, object o, int timeout = 30 * 1000)
        {
            Uri target = new Uri(url);
            // Content is set before the send because the handler reads BodyContent during
            // SendAsync to sign it. The posted text and the signed text are both serialized from
            // this same object.
            Content = o;

            StringContent postData = new StringContent(BodyContent, Encoding.UTF8, "application/json");

            Task<HttpResponseMessage> getTask = this.client.PostAsync(target, postData);

            if (!getTask.Wait(timeout))
            {
                throw new TimeoutException("等待请求时超时");
            }

            HttpResponseMessage response = getTask.Result;
            Task<string> readContentTask = response.Content.ReadAsStringAsync();
            if (!readContentTask.Wait(timeout))
            {
                throw new TimeoutException("获取请求结果时超时");
            }

            return new WxHttpResponse
            {
                Response = response,
                JsonResult = readContentTask.Result
            };
        }
        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Disposing the client also disposes the WxHttpHandler it owns.
            client.Dispose();
        }
    }
}
