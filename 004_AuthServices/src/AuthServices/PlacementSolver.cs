using Cluster;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AuthServices {
	/// <summary>
	/// Moves workloads between hosts until no host is over capacity. Each workload must end up on
	/// one of its own candidate hosts.
	/// </summary>
	public class PlacementSolver {
		internal class Host {
			// Nome do bloco
			public string Name;
			/// <summary>
			/// Bit i is set when the workload at index i is placed here. These bits must be
			/// remapped whenever workload indices change.
			/// </summary>
			public BitArray placedMask;
			// Capacidade máxima do bloco
			public ResourceLimits capacity;
			public ResourceLimits load;
			/// <summary>
			/// False marks the host as overloaded, and CountOverloadedHosts counts it. Only Place
			/// and Unplace update it.
			/// </summary>
			public bool isEmpty;
		}

		internal class Workload {
			public string Name;
			public int index;
			public int priority;  // Prioridade
			public Host[] candidateHosts;
			public ResourceLimits demand; // Requisito
			public Host previousHost;
			public Host currentHost; // Bloco onde o grupo foi alocado
		}

		private Dictionary<string, Host> hosts;
		private List<Workload> workloads;
		private BitArray unassigned;
		/// <summary>
		/// Workloads that list the same host names in the same order share one candidate array.
		/// </summary>
		private Dictionary<string, Host[]> candidateCache;
		private Random random;


		public PlacementSolver() {
			this.hosts = [];
			this.workloads = [];
			this.unassigned = new BitArray(32);
			this.candidateCache = [];
		}

		public void AddHost(string name, ResourceLimits capacity) {
			Host host = new() {
				Name = name,
				placedMask = new BitArray(32),
				capacity = capacity,
				load = default,
				isEmpty = true
			};
			this.hosts.Add(name, host);
		}

		public void AddWorkload(string name, string previousHostName, IEnumerable<string> hostNames, ResourceLimits demand, int priority = 0) {
			Workload workload = new() {
				Name = name
			};

			// Convert strings to references
			List<Host> candidates = [];
			workload.demand = demand;
			workload.currentHost = null;
			// Duplicate workload names are rejected, because later lookups and sorting go by name.
			foreach (Workload existing in this.workloads) Trace.Assert(existing.Name != workload.Name);
			// The key includes unknown host names and depends on order. For example, hosts "a"
			// then "b" give ",a,b", and "b" then "a" give a different key.
			string cacheKey = string.Empty;
			foreach (string hostName in hostNames) {
				cacheKey += "," + hostName;
				if (!this.hosts.TryGetValue(hostName, out Host host))
					continue;
				candidates.Add(host);
			}

			if (!this.candidateCache.ContainsKey(cacheKey)) {
				workload.candidateHosts = [.. candidates];
				this.candidateCache.Add(cacheKey, workload.candidateHosts);
			} else
				workload.candidateHosts = this.candidateCache[cacheKey];

			workload.index = this.workloads.Count;
			workload.priority = priority;
			this.workloads.Add(workload);

			// The bitmap grows in steps of 32 so that every workload index has a bit.
			if (this.unassigned.Length <= workload.index)
				this.unassigned.Length += 32;
			this.unassigned[workload.index] = true;
			workload.previousHost = null;
			// A previous host is honoured only if it exists and is among the workload's
			// candidates. Otherwise the workload starts unassigned.
			if (previousHostName is not null && this.hosts.ContainsKey(previousHostName) && hostNames.Contains(previousHostName)) {
				workload.previousHost = this.hosts[previousHostName];
				this.Place(workload.previousHost, workload);
			}
		}

		/// <summary>
		/// Moves bit i to position mapping[i]. The mapping covers only workload indices, so no bit
		/// beyond the workload count may be set.
		/// </summary>
		private BitArray Remap(BitArray bits, int[] mapping, int size) {
			BitArray remapped = new BitArray(size > bits.Count ? size : bits.Count);
			for (int index = 0; index < bits.Length; index++)
				if (bits[index])
					remapped[mapping[index]] = true;
			return remapped;
		}

		// Coloca os perifericos em ordem alfabetica
		private void SortWorkloads() {
			// Sorting by name changes workload indices, so the unassigned bits and every host's
			// placed bits must follow the new order.
			Dictionary<string, int> oldIndex = [];
			int[] mapping = new int[this.workloads.Count];
			int position = 0;
			foreach (Workload workload in this.workloads) oldIndex.Add(workload.Name, position++);
			this.workloads.Sort(new NameComparer());
			position = 0;
			bool unchanged = true;
			foreach (Workload workload in this.workloads) {
				if (oldIndex[workload.Name] != position)
					unchanged = false;
				mapping[oldIndex[workload.Name]] = position;
				workload.index = position;
				position++;
			}

			if (!unchanged) {
				this.unassigned = this.Remap(this.unassigned, mapping, this.workloads.Count);
				foreach (Host host in this.hosts.Values)
					host.placedMask = this.Remap(host.placedMask, mapping, this.workloads.Count);
			}
		}

		// Aloca o periférico ao gerenciador
		private void Place(Host host, Workload workload) {
			// The overload flag is recomputed only while it is false. Once a host is overloaded,
			// only Unplace can clear that state.
			host.load.Add(workload.demand);
			this.unassigned[workload.index] = false;
			if (host.placedMask.Length <= workload.index)
				host.placedMask.Length = (workload.index / 32 + 1) * 32;
			host.placedMask[workload.index] = true;
			if (host.isEmpty)
				host.isEmpty = host.capacity.Exceeds(host.load);
			workload.currentHost = host;
		}

		/// <summary>
		/// The workload must currently be placed, because its host is dereferenced.
		/// </summary>
		private void Unplace(Workload workload) {
			Host host = workload.currentHost;
			host.load.Subtract(workload.demand);
			host.placedMask[workload.index] = false;
			this.unassigned[workload.index] = true;
			workload.currentHost = null;
			if (!host.isEmpty)
				host.isEmpty = host.capacity.Exceeds(host.load);
		}

		/// <summary>
		/// Comparing summed capacity with summed demand is only a quick rejection. Passing this
		/// check does not guarantee that a placement exists.
		/// </summary>
		private bool HasEnoughCapacity() {
			ResourceLimits totalCapacity = default;
			ResourceLimits totalDemand = default;
			foreach (Host host in this.hosts.Values) totalCapacity += host.capacity;
			foreach (Workload workload in this.workloads) totalDemand += workload.demand;
			return totalCapacity.Exceeds(totalDemand);
		}

		public int CountOverloadedHosts() {
			int count = 0;
			foreach (Host host in this.hosts.Values)
				if (!host.isEmpty)
					count++;
			return count;
		}

		public int CountUnassigned() {
			int count = 0;
			foreach (Workload workload in this.workloads)
				if (workload.currentHost == null)
					count++;
			return count;
		}

		public bool IsComplete() => this.CountUnassigned() == 0 && this.CountOverloadedHosts() == 0;

		public HashSet<string> OverloadedHostNames() {
			HashSet<string> names = [];
			foreach (Host host in this.hosts.Values)
				if (!host.isEmpty)
					names.Add(host.Name);
			return names;
		}

		public HashSet<string> PlacedWorkloadNames() {
			HashSet<string> names = [];
			foreach (Host host in this.hosts.Values) {
				if (host.isEmpty)
					continue;
				for (int index = 0; index < host.placedMask.Count; index++)
					if (host.placedMask[index])
						names.Add(this.workloads[index].Name);
			}

			return names;
		}

		public class Assignment {
			public string Name; // Periférico
			public string HostName;
			public string TargetHost; // Destino: gerenciador
			internal Workload workload;
		}

		private void AssignInitial(IEnumerable<Workload> pending, bool firstCandidate) {
			foreach (Workload workload in pending) {
				if (!workload.candidateHosts.Any())
					continue;
				if (workload.currentHost != null)
					this.Unplace(workload);
				int choice = firstCandidate ? 0 : this.random.Next(workload.candidateHosts.Length);
				this.Place(workload.candidateHosts[choice], workload);
			}
		}

		/// <summary>
		/// Runs up to 100 restarts of 100 local moves each. The first 3 restarts put every pending
		/// workload on its first candidate, and the rest choose at random.
		/// </summary>
		private bool TryRepair(List<Workload> pending, List<Assignment> result) {
			SearchState state = default;
			int count = pending.Count;
			if (pending.Any(workload => workload.candidateHosts.Length == 0)) return false;
			state.workloadList = pending;
			// These arrays have one slot per workload and host pair, which is the most candidate
			// moves one step can record.
			state.candidateHosts = new Host[count * this.hosts.Count];
			state.candidateWorkloads = new Workload[count * this.hosts.Count];
			for (int attempt = 0; attempt < 100; attempt++) {
				this.AssignInitial(pending, attempt < 3);
				int overloaded = this.CountOverloadedHosts();
				for (int step = 0; step < 100; step++) {
					if (overloaded == 0) {
						foreach (Workload workload in state.workloadList) {
							// On success, an assignment is recorded for every pending workload,
							// including those that stayed on their previous host.
							Assignment assignment = new() {
								workload = workload,
								Name = workload.Name,
								HostName = workload.previousHost == null ? null : workload.previousHost.Name,
								TargetHost = workload.currentHost.Name
							};
							result.Add(assignment);
						}

						return true;
					}

					// A move counts -1 if it clears its source host and +1 if it overloads its
					// target. Starting at 1 keeps only moves that do not add overloads.
					int bestDelta = 1;
					int candidateCount = 0;
					for (int index = 0; index < count; index++) {
						Workload workload = pending[index];
						Host current = workload.currentHost;
						int delta = 0;
						if (current is null)
							continue;
						ResourceLimits demand = workload.demand;
						if (!current.isEmpty && (current.capacity.Cpu >= current.load.Cpu - demand.Cpu && current.capacity.Memory >= current.load.Memory - demand.Memory && current.capacity.Storage >= current.load.Storage - demand.Storage
							&& current.capacity.Bandwidth >= current.load.Bandwidth - demand.Bandwidth && current.capacity.Connections >= current.load.Connections - demand.Connections && current.capacity.Sessions >= current.load.Sessions - demand.Sessions))
							delta = -1;
						else if (bestDelta < 0)
							continue;
						int hostCount = workload.candidateHosts.Length;
						int hostIndex = 0;
						while (hostIndex < hostCount) {
							Host target = workload.candidateHosts[hostIndex];
							if (!ReferenceEquals(target, current)) {
								int moveDelta = delta;
								if (target.isEmpty && !(target.capacity.Cpu >= target.load.Cpu + demand.Cpu && target.capacity.Memory >= target.load.Memory + demand.Memory && target.capacity.Storage >= target.load.Storage + demand.Storage
									&& target.capacity.Bandwidth >= target.load.Bandwidth + demand.Bandwidth && target.capacity.Connections >= target.load.Connections + demand.Connections && target.capacity.Sessions >= target.load.Sessions + demand.Sessions)
									) moveDelta++;
								if (moveDelta < bestDelta) {
									bestDelta = moveDelta;
									candidateCount = 0;
								}

								if (moveDelta == bestDelta) {
									state.candidateWorkloads[candidateCount] = workload;
									state.candidateHosts[candidateCount++] = target;
								}
							}

							hostIndex++;
						}
					}

					if (bestDelta <= 0) {
						// The choice is random among all moves tied for the best delta, which lets
						// repeated steps escape cycles.
						int pick = this.random.Next(candidateCount);
						Workload moved = state.candidateWorkloads[pick];
						Host destination = state.candidateHosts[pick];

						this.Unplace(moved);
						this.Place(destination, moved);
					}

					if (bestDelta > 0) {
						break;
					}

					// This keeps the overloaded count up to date without scanning all hosts again.
					overloaded += bestDelta;
				}
			}

			return false;
		}

		/// <summary>
		/// First tries adding each single candidate to the chosen set, then, while depth allows,
		/// tries adding larger combinations. Each failed try moves the workload back to its
		/// previous host, or leaves it unplaced if it had none.
		/// </summary>
		private bool SearchCombinations(List<Workload> candidates, List<Workload> chosen, List<Assignment> result, int depth, int start, int end, int groupStart) {
			for (int index = start; index < end; index++) {
				Workload workload = candidates[index];
				Trace.Assert(!chosen.Contains(workload));
				chosen.Add(workload);
				if (this.TryRepair(chosen, result)) return true;
				chosen.RemoveAt(chosen.Count - 1);
				if (!ReferenceEquals(workload.currentHost, workload.previousHost)) {
					this.Unplace(workload);
					if (workload.previousHost != null) this.Place(workload.previousHost, workload);
				}
			}

			if (depth > 0) {
				for (int index = start; index < end - 1; index++) {
					Workload workload = candidates[index];
					chosen.Add(workload);
					if (this.SearchCombinations(candidates, chosen, result, depth - 1, index + 1, end, 0)) return true;
					chosen.RemoveAt(chosen.Count - 1);
					if (ReferenceEquals(workload.currentHost, workload.previousHost))
						continue;

					this.Unplace(workload);
					if (workload.previousHost != null)
						this.Place(workload.previousHost, workload);
				}
			}

			return false;
		}

		// Realoca os periféricos baseado na prioridade
		private bool TryReleasePinned(List<Workload> pending, List<Assignment> result, int maxDepth) {
			List<Workload> pinned = [];
			foreach (Workload workload in this.workloads)
				if (workload.previousHost != null && !pending.Contains(workload))
					pinned.Add(workload);
			pinned.Sort(new PriorityComparer());
			if (pinned.Count < maxDepth) maxDepth = pinned.Count;
			maxDepth--;
			if (maxDepth < 0) return false;

			int groupStart = 0;
			// Each search covers the prefix of workloads up to the end of a priority group, so
			// later groups are added only if the earlier prefixes fail.
			int groupPriority = pinned[0].priority;
			for (int index = 0; index < pinned.Count; index++) {
				if (pinned[index].priority == groupPriority)
					continue;
				if (this.SearchCombinations(pinned, pending, result, maxDepth, 0, index, groupStart)) return true;
				groupStart = index;
				groupPriority = pinned[index].priority;
			}

			if (this.SearchCombinations(pinned, pending, result, maxDepth, 0, pinned.Count, groupStart))
				return true;
			return false;
		}

		// Faz a alocação das interfaces nos gerenciadores
		// Gerando um nova lista de dados das interfaces
		private bool TryResolve(List<Assignment> result) {
			List<Host> overloaded = [];
			foreach (Host host in this.hosts.Values)
				if (!host.isEmpty)
					overloaded.Add(host);
			if (overloaded.Any()) overloaded.Sort(new HostNameComparer());

			for (int attempt = 0; attempt < 20; attempt++) {
				List<KeyValuePair<Workload, Host>> evicted = [];
				foreach (Host host in overloaded) {
					List<Workload> placed = [];
					for (int index = 0; index < host.placedMask.Count; index++)
						if (host.placedMask[index])
							placed.Add(this.workloads[index]);
					placed.Sort(new PriorityComparer());
					while (!host.isEmpty) {
						// The first attempt evicts in priority order, starting with the
						// highest-priority workload, and later attempts evict at random.
						int pick = attempt == 0 ? 0 : this.random.Next(placed.Count);
						Workload workload = placed[pick];
						placed.RemoveAt(pick);
						this.Unplace(workload);
						evicted.Add(new KeyValuePair<Workload, Host>(workload, host));
					}
				}

				List<Workload> pending = [];
				for (int index = 0; index < this.unassigned.Count; index++)
					if (this.unassigned[index])
						pending.Add(this.workloads[index]);
				if (this.TryRepair(pending, result)) return true;
				if (this.TryReleasePinned(pending, result, 3)) return true;
				// This rollback restores each evicted workload to the host it was taken from, so
				// the next attempt starts from the same state.
				foreach (Workload workload in pending) if (workload.currentHost != null) this.Unplace(workload);
				foreach (KeyValuePair<Workload, Host> entry in evicted) {
					if (entry.Key.currentHost != null)
						this.Unplace(entry.Key);
					this.Place(entry.Value, entry.Key);
				}

				if (!overloaded.Any()) break;
			}

			return false;
		}

		private class NameComparer : IComparer<Workload> {
			public int Compare(Workload first, Workload second) => first.Name.CompareTo(second.Name);
		}

		/// <summary>
		/// Runs lowest priority first, because the sorted list is reversed. Any workload whose
		/// original host now has room is put back there, and its assignment is dropped.
		/// </summary>
		public void ApplyMoves(List<Assignment> assignments) {
			assignments.Sort(new AssignmentComparer(new PriorityComparer()));
			assignments.Reverse();
			int index = 0;
			while (index < assignments.Count) {
				Assignment assignment = assignments[index];
				Workload workload = assignment.workload;
				if (assignment.HostName != null) {
					Host host = this.hosts[assignment.HostName];
					if (host.capacity.Exceeds(host.load + workload.demand)) {
						if (workload.previousHost != null)
							this.Unplace(workload);
						this.Place(host, workload);
						assignments.RemoveAt(index);
						continue;
					}
				}

				index++;
			}
		}

		/// <summary>
		/// Repeated adjacent swaps keep a pair in place only when the first assignment's source
		/// host is the next one's target.
		/// </summary>
		public void SortAssignments(List<Assignment> assignments) {
			for (int pass = 0; pass < assignments.Count; pass++) {
				for (int index = 0; index < assignments.Count - 1; index++) {
					Assignment current = assignments[index];
					Assignment next = assignments[index + 1];
					if (current.HostName is not null && current.HostName == next.TargetHost)
						continue;
					assignments[index] = next;
					assignments[index + 1] = current;
				}
			}
		}

		// Prioriza as interfaces
		private class PriorityComparer : IComparer<Workload> {
			/// <summary>
			/// Returns the candidate count when there is no previous host among the candidates,
			/// which sorts such workloads last.
			/// </summary>
			private static int IndexOfPrevious(Workload workload) {
				int index;
				for (index = 0; index < workload.candidateHosts.Length; index++)
					if (ReferenceEquals(workload.candidateHosts[index], workload.previousHost))
						break;
				return index;
			}

			public int Compare(Workload first, Workload second) {
				if (first.priority > second.priority) return -1;
				else if (first.priority < second.priority) return 1;

				int firstIndex = IndexOfPrevious(first);
				int secondIndex = IndexOfPrevious(second);

				if (firstIndex > secondIndex) return 1;
				else if (firstIndex < secondIndex) return -1;
				return 0;
			}
		}

		private class AffinityComparer : IComparer<Workload> {
			private Host host;

			public AffinityComparer(Host host) {
				this.host = host;
			}

			public int Compare(Workload first, Workload second) {
				if (first.priority > second.priority) return -1;
				else if (first.priority < second.priority) return 1;

				int length = first.candidateHosts.Length;
				if (length > second.candidateHosts.Length) length = second.candidateHosts.Length;

				for (int index = 0; index < length; index++) {
					if (ReferenceEquals(first.candidateHosts[index], this.host)) return ReferenceEquals(second.candidateHosts[index], this.host) ? 0 : -1;
					if (ReferenceEquals(second.candidateHosts[index], this.host)) return 1;
				}

				return 0;
			}
		}

		private class HostNameComparer : IComparer<Host> {
			public int Compare(Host first, Host second) => first.Name.CompareTo(second.Name);
		}

		// Prioriza as interfaces
		private class AssignmentComparer : IComparer<Assignment> {
			private IComparer<Workload> comparer;

			public AssignmentComparer(IComparer<Workload> comparer) {
				this.comparer = comparer;
			}

			public int Compare(Assignment first, Assignment second) => this.comparer.Compare(first.workload, second.workload);
		}

		private struct SearchState {
			public IEnumerable<Workload> workloadList;
			public Host[] candidateHosts;
			public Workload[] candidateWorkloads;
		}

		public List<Assignment> Solve() {
			List<Assignment> result = [];
			// A fixed seed makes every Solve on the same input give the same moves.
			this.random = new Random(31415927);
			this.SortWorkloads();

			// Returns null when capacity is short or no solution is found. Returns an empty list
			// when nothing needs to move.
			if (!this.HasEnoughCapacity()) return null;

			int unassignedCount = this.CountUnassigned();
			int overloadedCount = this.CountOverloadedHosts();

			if (unassignedCount == 0 && overloadedCount == 0)
				return result;

			if (this.TryResolve(result)) {
				this.ApplyMoves(result);
				this.SortAssignments(result);
				return result;
			} else return null;
		}
	}
}
