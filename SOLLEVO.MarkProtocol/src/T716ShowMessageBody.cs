/*
 * Base for slide-show bodies that refer to a presentation window through its handle, stored as a
 * long.
 */
namespace SOLLEVO.MarkProtocol {
   /// <summary>
   /// 演示消息基类
   /// </summary>
   public abstract class T716ShowMessageBody : T716MessageBody {
       /// <summary>
       /// hwnd
       /// </summary>
       public long Hwnd {
           get;
           set;
       }
   }
}
