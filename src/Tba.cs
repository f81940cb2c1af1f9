/*
 * Test bench base that holds a device, communication object and board, typed by its three generic
 * parameters. The constructor stores whichever objects are supplied, creates a queued background
 * worker and the observables, and wires observation. Init then builds any missing object, gives
 * all three the shared worker, and connects device and board to the communicator. Each property
 * setter calls UpdateExecObjects, so dependent state follows every replacement.
 */
using System;
using OBDEREN.Observables.Background;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using System.Reflection;

namespace OBDEREN.Testbench
{
	public abstract class Tba<TDevice, TCom, TBoard> : TbBase
		where TDevice : DeviceBase, new()
		where TCom : ComBase
		where TBoard : BoardBase, new()
	{
		protected Tba(DeviceBase device = null, ComBase com = null, BoardBase board = null)
		{
			this.DeviceB = device;
			this.ComB = com;
			this.BoardB = board;

			this.BackgrWorker = new QueuedBackgroundWorker();

			this.InitObservables();

			// Parameters are parsed only when HistoryFile is null, empty or whitespace.
			if (string.IsNullOrWhiteSpace(this.HistoryFile))
			{
				this.ParseParameters();
			}

			// Observer wiring is skipped when the worker is not observed.
			if (!this.BackgrWorker.IsObserved)
				return;

			this.SetObserv(this.BackgrWorker.Observable, this.BackgrWorker.Observer);
		}

		public TDevice Device
		{
			get { return (TDevice) this.DeviceB; }
			set
			{
				this.DeviceB = value;
				this.UpdateExecObjects();
			}
		}

		public TBoard Board
		{
			get { return (TBoard) this.BoardB; }
			set
			{
				this.BoardB = value;
				this.UpdateExecObjects();
			}
		}

		public TCom Com
		{
			get { return (TCom) this.ComB; }
			set
			{
				this.ComB = value;
				this.UpdateExecObjects();
			}
		}

		public override void Init()
		{
			if (this.ComB == null)
			{
				// TCom has no new() constraint, so a parameterless constructor is found by
				// reflection; without one, an error is published and ComB stays null.
				var ctorInf = typeof (TCom).GetConstructor(Type.EmptyTypes);
				if (ctorInf != null)
				{
					this.ComB = ctorInf.Invoke(null) as ComBase;

					if (this.ComB != null)
					{
						this.ComB.BackgrWorker = this.BackgrWorker;
						this.UpdateExecObjects();
					}
				}
				else
				{
					this.PublishMessage(MsgType.Error, "Couldn't create communication object of type: " + typeof(TCom));
				}
			}
			else
			{
				// An existing communicator is only closed when ForceReconnect is set; nothing here
				// reopens it.
				if (this.ForceReconnect)
					this.ComB.Close();
			}

			if (this.DeviceB == null)
			{
				var device = new TDevice();
				device.BackgrWorker = this.BackgrWorker;
				this.DeviceB = device;
				this.UpdateExecObjects();
			}
			else
			{
				this.DeviceB.ObjectInit();
			}

			if (this.BoardB == null)
			{
				var board = new TBoard();
				board.BackgrWorker = this.BackgrWorker;
				this.BoardB = board;
				this.UpdateExecObjects();
			}

			// Supplied objects may hold another worker, so all three get the shared one.
			if (this.ComB != null)
			{
				this.ComB.BackgrWorker = this.BackgrWorker;
			}

			if (this.BoardB != null)
			{
				this.BoardB.BackgrWorker = this.BackgrWorker;
			}

			if (this.DeviceB != null)
			{
				this.DeviceB.BackgrWorker = this.BackgrWorker;
			}

			// This runs even if ComB is still null.
			this.DeviceB.SetCommunicator(this.Com);
			this.BoardB.SetCommunicator(this.Com);

			this.BoardB.RunPrcWait = this.RunPrcWait;
			this.BoardB.RunPrcWaitGetOutputs = this.RunPrcWaitGetOutputs;
		}
	}
}
