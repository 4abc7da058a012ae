using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Web.Script.Serialization;
using System.Web;
using System.Reflection;

namespace VelraTra
{
    /// <summary>
    /// Adds JSON request and response handling over the table operations of DataLayer for one LINQ
    /// to SQL DataContext type.
    /// </summary>
    public class BusinessLayer<TContext> : DataLayer<TContext> where TContext : System.Data.Linq.DataContext, new()
    {
        private TContext context = new TContext();
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// Renders a object to client.
        /// </summary>
        /// <param name="obj"></param>
        public void RenderWrite(Object obj)
        {
            // HttpContext.Current is null outside a request, so this method only works while
            // serving one.
            HttpContext context = HttpContext.Current;
            String json = serializer.Serialize(obj);
            context.Response.ContentType = "application/json";
            context.Response.Write(json);
        }

        /// <summary>
        /// Converts a string object to entity item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public T Deserialize<T>(String request) where T : class
        {
            // The request arrives URL-encoded. It is decoded with the machine's default code page,
            // so non-ASCII text depends on that setting.
            request = HttpUtility.UrlDecode(request, Encoding.Default);
            return serializer.Deserialize<T>(request);
        }

        /// <summary>
        /// Gets value from property.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public object GetValue(Object obj, String attributeName)
        {
            // GetProperty returns null for an unknown name, so a wrong attributeName throws on the
            // next line.
            PropertyInfo propertyInfo = obj.GetType().GetProperty(attributeName);
            return propertyInfo.GetValue(obj, null);
        }

        /// <summary>
        /// Insert or updates item.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="request">Serialized object of item</param>
        /// <returns></returns>
        public T InsertOrUpdate<T>(String request) where T : class
        {
            // Decoded the same way as Deserialize, then passed as a detached entity to the base
            // InsertOrUpdate.
            request = HttpUtility.UrlDecode(request, Encoding.Default);
            T item = serializer.Deserialize<T>(request);
            return base.InsertOrUpdate<T>(item);
        }

        /// <summary>
        /// Inputs list of object values of primary key, then calls top of this method Delete(List<object> list) to DELETE.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="request">Serialized object of list id</param>
        public void Delete<T>(String request) where T : class
        {
            // The request must be a JSON array of integers such as "[3,7]". The ids are boxed so
            // that the call below binds to the base Delete taking List<object> rather than the
            // single-key overload.
            List<int> list_id = serializer.Deserialize<List<int>>(request);
            List<object> array_id = list_id.Cast<object>().ToList();
            Delete<T>(array_id);
        }

        /// <summary>
        /// Inputs list of object values of primary key, then calls top of this method LoclkUnLock(List<object> list, String fielName) to UPDATE.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="request">Serialized object of list id</param>
        /// <param name="fielName"> Provides change status column of row.</param>
        public void LockUnLock<T>(String request, String fielName) where T : class
        {
            // Same id format as Delete. Each listed row has its boolean field toggled.
            List<int> list_id = serializer.Deserialize<List<int>>(request);
            List<object> array_id = list_id.Cast<object>().ToList();
            LoclkUnLock<T>(array_id, fielName);
        }

        /// <summary>
        /// Renders list of item with markup checked and value.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="fieldId">Property name of id</param>
        /// <param name="fieldName">Property name of name</param>
        /// <param name="fieldParent">Property name of parent</param>
        /// <param name="array_id">List id of checked.</param>
        /// <returns></returns>
        public IList<object> RenderArray<T>(String fieldId, String fieldName, String fieldParent, IList<object> array_id) where T : class
        {
            // Each row becomes a dictionary with keys id, title, parent and check, which
            // serializes to a JSON object such as {"id":5,"title":"X","parent":2,"check":true}.
            IList<object> array = new List<object>();
            IQueryable<T> lst = List<T>();
            foreach (var item in lst)
            {
                Dictionary<String, object> objItem = new Dictionary<string, object>();
                object objId = null;
                object objName = null;
                object objParent = null;
                // check stays false unless the id is listed. parent stays null when fieldParent is
                // null.
                object objcheck = false;

                PropertyInfo pioId = item.GetType().GetProperty(fieldId);
                objId = pioId.GetValue(item, null);
                PropertyInfo pioName = item.GetType().GetProperty(fieldName);
                objName = pioName.GetValue(item, null);
                if (fieldParent != null)
                {
                    PropertyInfo pioParent = item.GetType().GetProperty(fieldParent);
                    objParent = pioParent.GetValue(item, null);
                }
                // Contains compares boxed values with Equals, so the listed ids must have the
                // property's exact type: a boxed long 5 does not match an int 5.
                if (array_id != null && array_id.Contains(objId))
                {
                    objcheck = true;
                }

                objItem.Add("id", objId);
                objItem.Add("title", objName);
                objItem.Add("parent", objParent);
                objItem.Add("check", objcheck);

                array.Add(objItem);
            }
            return array;

        }

        /// <summary>
        /// Renders list of item with markup checked and value and condition from lambda expression.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="fieldId">Property name of id</param>
        /// <param name="fieldName">Property name of name</param>
        /// <param name="fieldParent">Property name of parent</param>
        /// <param name="array_id">List id of checked.</param>
        /// <param name="predicate">condition query by lambda expression</param>
        /// <returns></returns>
        public IList<object> RenderArray<T>(String fieldId, String fieldName, String fieldParent, IList<object> array_id, Expression<Func<T, bool>> predicate) where T : class
        {
            IList<object> array = new List<object>();
            IQueryable<T> lst = List<T>();
            // A null predicate lists every row, as the overload without a predicate does.
            if (predicate != null)
            {
                lst = lst.Where(predicate);
            }
            foreach (var item in lst)
            {
                Dictionary<String, object> objItem = new Dictionary<string, object>();
                object objId = null;
                object objName = null;
                object objParent = null;
                object objcheck = false;

                PropertyInfo pioId = item.GetType().GetProperty(fieldId);
                objId = pioId.GetValue(item, null);
                PropertyInfo pioName = item.GetType().GetProperty(fieldName);
                objName = pioName.GetValue(item, null);
                if (fieldParent != null)
                {
                    PropertyInfo pioParent = item.GetType().GetProperty(fieldParent);
                    objParent = pioParent.GetValue(item, null);
                }
                if (array_id != null && array_id.Contains(objId))
                {
                    objcheck = true;
                }

                objItem.Add("id", objId);
                objItem.Add("title", objName);
                objItem.Add("parent", objParent);
                objItem.Add("check", objcheck);

                array.Add(objItem);
            }
            return array;

        }

        /// <summary>
        /// Inputs list of object values of primary key, then calls top of this method Delete(List<object> list) to DELETE.
        /// Delete child list of A if exists child list for A.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="request">Serialized object of list id</param>
        /// <param name="fielParentName">property name want get to delete.</param>
        public void DeleteRecursive<T>(String request, String fielParentName) where T : class
        {
            // Same id format as Delete. Each listed id is deleted together with all its
            // descendants.
            List<int> list_id = serializer.Deserialize<List<int>>(request);
            List<object> array_id = list_id.Cast<object>().ToList();
            DeleteRecursive<T>(array_id, fielParentName);
        }

        /// <summary>
        /// Renders tree by url.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="valueKey">identity value</param>
        /// <param name="fielParentName">property name want to get.</param>
        /// <param name="fielTitle">property name want to get.</param>
        /// <param name="url">url link</param>
        /// <param name="prefix">symbol</param>
        /// <returns></returns>
        public string TreeReverse<T>(object valueKey, string fielParentName, string fielTitle, string url, string prefix) where T : class
        {
            String result = String.Empty;
            // The base method returns entries ordered from the top ancestor down to valueKey.
            var resultDic = TreeReverse<T>(valueKey, fielParentName, fielTitle);
            foreach (KeyValuePair<object, object> item in resultDic)
            {
                // Only the last entry gets no prefix, so prefix works as a separator. With " > ",
                // three entries give A > B > C as three links.
                if (item.Equals(resultDic.Last()))
                {
                    // The key is appended directly to url, so url must end where the id belongs,
                    // as in "page?id=" followed by 5.
                    result += "<a href=\"" + HttpUtility.HtmlAttributeEncode(url + item.Key) + "\">" + HttpUtility.HtmlEncode(item.Value) + "</a>";
                }
                else
                {
                    result += "<a href=\"" + HttpUtility.HtmlAttributeEncode(url + item.Key) + "\">" + HttpUtility.HtmlEncode(item.Value) + "</a>" + prefix;
                }
            }
            return result;
        }

        public void Dispose()
        {
            this.context.Dispose();
        }
    }
}
