# Installs (by package name) and starts on 127.0.0.1 the services the program and its tests use.
# Sourced by start.sh and .ci/run.
start_services() {
  return 0
}
