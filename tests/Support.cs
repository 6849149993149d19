using System;
using System.Collections.Generic;
using System.IO;
using BleRadio;
using CalmCentral;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenroFen.Tests
{
	/// <summary>
	/// What tests share: a CalmCentral listener, the log and frames.
	/// </summary>
	static class Support
	{
		/// <summary>
		/// Everything broadcast on the channel from now on, as (message id, values).
		/// </summary>
		public static List<(int id, object[] values)> Listen(string channel)
		{
			var heard = new List<(int, object[])>();
			Communicator.FindOrCreateChannel(channel).MessageReceived += (user, id, values) => heard.Add((id, values));
			return heard;
		}

		/// <summary>
		/// What the action logged through Debug.
		/// </summary>
		public static string Log(Action action)
		{
			TextWriter console = Console.Error;
			var log = new StringWriter();
			Console.SetError(log);
			try
			{
				action();
			}
			finally
			{
				Console.SetError(console);
			}
			return log.ToString();
		}

		public static void Frames(int count)
		{
			for (int i = 0; i < count; i++) Engine.RunFrame();
		}
	}

	/// <summary>
	/// A test that puts peripherals in range and places components; all are taken away after it.
	/// </summary>
	public abstract class RadioTest : IDisposable
	{
		readonly List<Peripheral> peripherals = new List<Peripheral>();
		readonly List<GameObject> objects = new List<GameObject>();

		/// <summary>
		/// BLE starts as in a game: with the communication system.
		/// </summary>
		protected RadioTest()
		{
			GC.KeepAlive(typeof(BLE));
			Communicator.FindOrCreateChannel("BLE");
		}

		protected Peripheral Put(string address, BLEDeviceType type, int battery = 80, float distance = 1f)
		{
			Peripheral p = Radio.PutInRange(address, (int)type, battery, distance);
			peripherals.Add(p);
			return p;
		}

		protected BLEDevice Device(string address)
		{
			return Array.Find(BLE.GetDeviceList(), d => d.Address == address);
		}

		/// <summary>
		/// The addresses of this test's peripherals whose devices are connected.
		/// </summary>
		protected string[] Connected()
		{
			return peripherals.FindAll(p => Device(p.Address)?.IsConnected == true).ConvertAll(p => p.Address).ToArray();
		}

		protected GameObject Obj(string name)
		{
			var go = new GameObject(name);
			objects.Add(go);
			return go;
		}

		protected T Add<T>(string name) where T : Component
		{
			return Obj(name).AddComponent<T>();
		}

		/// <summary>
		/// Adds a component as a scene load does: its fields are set before Awake and OnEnable.
		/// </summary>
		protected T Place<T>(params (string field, object value)[] fields) where T : Component
		{
			GameObject go = Obj(typeof(T).Name);
			go.SetActive(false);
			T component = go.AddComponent<T>();
			foreach (var (field, value) in fields) Engine.SetField(component, field, value);
			go.SetActive(true);
			return component;
		}

		public virtual void Dispose()
		{
			foreach (GameObject go in objects) UnityEngine.Object.Destroy(go);
			Radio.Enabled = Radio.Supported = true;
			BLE.MultiMode = false;
			foreach (Peripheral p in peripherals) p.LeaveRange();
			Engine.RunFrame();
		}
	}
}
