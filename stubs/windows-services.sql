-- Stand-in for the database functions that command the machine's Windows services on the real
-- system. Here the installed services are rows of velrero.windows_services, and the actions
-- change their state as the service manager would. Loaded by scripts/local-db.sh; safe to load
-- again (the rows already there keep their state).

CREATE SCHEMA IF NOT EXISTS velrero;

CREATE TABLE IF NOT EXISTS velrero.windows_services
(
    caption                    text,
    description                text,
    name                       text    NOT NULL PRIMARY KEY,
    status                     text,
    started                    boolean,
    start_mode                 text,
    accept_pause               boolean,
    accept_stop                boolean,
    display_name               text,
    error_control              text,
    exit_code                  integer,
    path_name                  text,
    service_specific_exit_code integer,
    start_name                 text,
    state                      text,
    delayed_auto_start         boolean,
    process_id                 integer
);

INSERT INTO velrero.windows_services
    (caption, description, name, status, started, start_mode, accept_pause, accept_stop, display_name,
     error_control, exit_code, path_name, service_specific_exit_code, start_name, state,
     delayed_auto_start, process_id)
VALUES
    ('Website Product Data Import',
     'Imports product data from shop.example and synchronizes associated product images.',
     'Velrero.Worker.WebSync', 'OK', FALSE, 'Auto', TRUE, TRUE, 'Website Product Data Import',
     'Normal', 0, 'Velrero.Worker.WebSync --service', 0, 'LocalSystem', 'Stopped', FALSE, 0)
ON CONFLICT (name) DO NOTHING;

CREATE OR REPLACE FUNCTION velrero.services_get()
    RETURNS SETOF velrero.windows_services
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM velrero.windows_services;
$$;

-- Windows matches service names ignoring case.
CREATE OR REPLACE FUNCTION velrero.get_service_by_name(service_name text)
    RETURNS SETOF velrero.windows_services
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM velrero.windows_services WHERE lower(name) = lower(service_name);
$$;

-- One action: the service must be in one of from_states and, where required, accept it.
CREATE OR REPLACE FUNCTION velrero.change_service_state(
    service_name text, from_states text[], needs_pause boolean, to_state text, verb text)
    RETURNS TABLE (success boolean, output text)
    LANGUAGE plpgsql
AS $$
DECLARE
    service velrero.windows_services;
BEGIN
    SELECT * INTO service FROM velrero.windows_services
    WHERE lower(name) = lower(service_name) FOR UPDATE;
    IF NOT FOUND THEN
        RETURN QUERY SELECT FALSE, format('The service %s does not exist.', service_name);
        RETURN;
    END IF;
    IF NOT (service.state = ANY (from_states)) THEN
        RETURN QUERY SELECT FALSE, format('Cannot %s %s: the service is %s.', verb, service.name, service.state);
        RETURN;
    END IF;
    IF (needs_pause AND NOT COALESCE(service.accept_pause, FALSE))
        OR (to_state = 'Stopped' AND NOT COALESCE(service.accept_stop, FALSE)) THEN
        RETURN QUERY SELECT FALSE, format('The service %s does not accept %s.', service.name, verb);
        RETURN;
    END IF;
    UPDATE velrero.windows_services
    SET state = to_state, started = (to_state <> 'Stopped')
    WHERE name = service.name;
    RETURN QUERY SELECT TRUE, format('%s is %s.', service.name, to_state);
END;
$$;

CREATE OR REPLACE FUNCTION velrero.start_service_by_name(service_name text)
    RETURNS TABLE (success boolean, output text)
    LANGUAGE sql
AS $$
    SELECT * FROM velrero.change_service_state(service_name, ARRAY['Stopped'], FALSE, 'Running', 'start');
$$;

CREATE OR REPLACE FUNCTION velrero.pause_service_by_name(service_name text)
    RETURNS TABLE (success boolean, output text)
    LANGUAGE sql
AS $$
    SELECT * FROM velrero.change_service_state(service_name, ARRAY['Running'], TRUE, 'Paused', 'pause');
$$;

CREATE OR REPLACE FUNCTION velrero.continue_service_by_name(service_name text)
    RETURNS TABLE (success boolean, output text)
    LANGUAGE sql
AS $$
    SELECT * FROM velrero.change_service_state(service_name, ARRAY['Paused'], TRUE, 'Running', 'continue');
$$;

CREATE OR REPLACE FUNCTION velrero.stop_service_by_name(service_name text)
    RETURNS TABLE (success boolean, output text)
    LANGUAGE sql
AS $$
    SELECT * FROM velrero.change_service_state(service_name, ARRAY['Running', 'Paused'], FALSE, 'Stopped', 'stop');
$$;
