// Stand-in for the COM+ server process and the consoles that call it: creates one component by
// its class name, as COM+ activates it, and calls one public member with the arguments given, as
// a caller in the role given by --role (User when it is not given). It prints what comes back: a
// returned array one item a line, then each out value as "name: value"; or the exception's type
// and message, with exit code 1. A property is read with no argument and set with one.
//   WelmeRen.Host.exe [--role User|Manager|Administrator] Class Member [argument ...]
// An argument "null" is null; a string[] is given as items separated by commas; a byte[] as hex
// digits (colons or dashes between bytes are allowed); DateTime, bool and enum values as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace WelmeRen.Host
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			List<string> words = new List<string>(args);
			string role = "User";
			if (words.Count > 1 && words[0] == "--role")
			{
				role = words[1];
				words.RemoveRange(0, 2);
			}
			if (words.Count < 2)
			{
				Console.Error.WriteLine("usage: WelmeRen.Host.exe [--role User|Manager|Administrator] Class Member [argument ...]");
				return 2;
			}
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(Environment.UserName), new string[] { role });
			try
			{
				Type type = typeof(WelmeRen.Notify).Assembly.GetType("WelmeRen." + words[0], true, true);
				object component = Activator.CreateInstance(type);
				try
				{
					Call(component, words[1], words.GetRange(2, words.Count - 2).ToArray());
				}
				finally
				{
					((IDisposable)component).Dispose();
				}
				return 0;
			}
			catch (Exception e)
			{
				while (e is TargetInvocationException && e.InnerException != null)
				{
					e = e.InnerException;
				}
				Console.Out.Flush();
				Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message);
				return 1;
			}
		}

		private static void Call(object component, string member, string[] values)
		{
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
			PropertyInfo property = component.GetType().GetProperty(member, flags);
			if (property != null && values.Length == 0)
			{
				Print(property.GetValue(component, null));
				return;
			}
			if (property != null && values.Length == 1)
			{
				property.SetValue(component, Convert(values[0], property.PropertyType), null);
				return;
			}
			foreach (MethodInfo method in component.GetType().GetMethods(flags))
			{
				ParameterInfo[] parameters = method.GetParameters();
				int inCount = 0;
				foreach (ParameterInfo parameter in parameters)
				{
					inCount += parameter.IsOut ? 0 : 1;
				}
				if (!String.Equals(method.Name, member, StringComparison.OrdinalIgnoreCase) || inCount != values.Length)
				{
					continue;
				}
				object[] arguments = new object[parameters.Length];
				int next = 0;
				for (int i = 0; i < parameters.Length; i++)
				{
					if (!parameters[i].IsOut)
					{
						arguments[i] = Convert(values[next++], parameters[i].ParameterType);
					}
				}
				object result = method.Invoke(component, arguments);
				if (method.ReturnType != typeof(void))
				{
					Print(result);
				}
				for (int i = 0; i < parameters.Length; i++)
				{
					if (parameters[i].IsOut)
					{
						Console.WriteLine(parameters[i].Name + ": " + Format(arguments[i]));
					}
				}
				return;
			}
			throw new MissingMemberException(component.GetType().Name, member + " with " + values.Length + " argument(s)");
		}

		private static object Convert(string value, Type type)
		{
			type = type.IsByRef ? type.GetElementType() : type;
			if (value == "null" && !type.IsValueType)
			{
				return null;
			}
			if (type == typeof(string))
			{
				return value;
			}
			if (type == typeof(string[]))
			{
				return value.Length == 0 ? new string[0] : value.Split(',');
			}
			if (type == typeof(byte[]))
			{
				string hex = value.Replace(":", "").Replace("-", "");
				byte[] bytes = new byte[hex.Length / 2];
				for (int i = 0; i < bytes.Length; i++)
				{
					bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
				}
				return bytes;
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, value, true);
			}
			if (type == typeof(DateTime))
			{
				return DateTime.Parse(value, CultureInfo.InvariantCulture);
			}
			return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		private static void Print(object result)
		{
			if (result is IEnumerable && !(result is string) && !(result is byte[]))
			{
				foreach (object item in (IEnumerable)result)
				{
					Console.WriteLine(Format(item));
				}
				return;
			}
			Console.WriteLine(Format(result));
		}

		private static string Format(object value)
		{
			if (value == null)
			{
				return "null";
			}
			if (value is byte[])
			{
				return BitConverter.ToString((byte[])value);
			}
			if (value is string[])
			{
				return String.Join(",", (string[])value);
			}
			Type type = value.GetType();
			if (type.IsPrimitive || type.IsEnum || value is string || value is DateTime || !type.IsValueType)
			{
				return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			StringBuilder fields = new StringBuilder();
			foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				fields.Append(fields.Length == 0 ? "" : "; ").Append(field.Name + "=" + Format(field.GetValue(value)));
			}
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				fields.Append(fields.Length == 0 ? "" : "; ").Append(property.Name + "=" + Format(property.GetValue(value, null)));
			}
			return fields.ToString();
		}
	}
}
