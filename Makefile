# make test: builds SIMS Client, its stand-ins (stubs/) and its tests, then runs the tests under Mono.
TESTS_EXE = tests/bin/Debug/net48/Tests.exe

test: build
	mono $(TESTS_EXE)

build: stubs/kernel32/libkernel32.so
	dotnet build tests/Tests.csproj

stubs/kernel32/libkernel32.so: stubs/kernel32/kernel32.c
	gcc -shared -fPIC -Wall -o $@ $<

.PHONY: test build
