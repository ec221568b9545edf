using Xunit;

// The tests share the serial ports of stubs/serial-ports.sh, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
