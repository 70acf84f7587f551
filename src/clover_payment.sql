-- Plugin.Clover's schema: its settings, and the Clover columns of the host's tills and shops.
create table clover_payment (
    id int primary key,
    clover_payment_id int,
    tip_article_id int,
    time_out int,
    auth_url varchar(200),
    callback_url varchar(200),
    appid varchar(100),
    check_connect_interval int
);
alter table tills add clover_device_id varchar(100);
alter table tills add clover_pos_id varchar(100);
alter table tills add clover_ip varchar(100);
alter table tills add clover_port varchar(10);
alter table shops add merchantid varchar(100);
alter table shops add apitoken varchar(200);
