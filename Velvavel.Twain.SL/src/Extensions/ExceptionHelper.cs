using System;
using System.Windows;

namespace Velvavel.Twain.SL.Extensions
  {
  /// <summary>
  /// Представляет методы расширения для <see cref="System.Exception"/>.
  /// </summary>
  public static class ExceptionHelper
    {
    /// <summary>
    /// Выводит сведения об исключении и всех вложенных исключениях в окно сообщения.
    /// </summary>
    /// <param name="ex">Исключение.</param>
    public static void Show(this Exception ex){
      string text=string.Empty;
      for(Exception err=ex;err!=null;err=err.InnerException){
        // Each entry is "Type: message", then the stack trace and a blank line; a null stack trace
        // prints as empty.
        text+=string.Format("{1}: {2}{0}{3}{0}{0}",Environment.NewLine,err.GetType().Name,err.Message,err.StackTrace);
        }
      // The caption names only the outermost exception.
      MessageBox.Show(text,ex.GetType().Name,MessageBoxButton.OK);
      }
    }
  }
