# make run: builds the stand-ins and the program and starts it with them.
# make test: builds the stand-ins, the program and the tests, and runs the tests in a network
# namespace that has only loopback.
STUBS = $(CURDIR)/stubs

all: program

stubs:
	$(MAKE) -C stubs

program: stubs
	dotnet build src/dramemex.csproj

run: program
	LD_LIBRARY_PATH=$(STUBS) dotnet src/bin/Debug/net10.0/dramemex.dll

test: program
	dotnet build tests/tests.csproj
	LD_LIBRARY_PATH=$(STUBS) unshare -n sh -c 'ip link set lo up && dotnet test tests/tests.csproj --no-build'

.PHONY: all stubs program run test
